/*
 * Lists security assertion modes, numbered from zero in declaration order.
 */
namespace Melvazo.HttpServer
{
    public enum WseSecurityAssertion
    {
        UsernameOverTransport,
        MutualCertificate10,
        UsernameForCertificate,
        AnonymousForCertificate,
        MutualCertificate11,
        Kerberos
    }
}
