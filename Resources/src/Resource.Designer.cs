namespace Resources {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resources.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur de validation.
        /// </summary>
        public static string bobmodule_addapprob_error {
            get {
                return ResourceManager.GetString("bobmodule_addapprob_error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La validation s&apos;est effectuée correctement.
        /// </summary>
        public static string bobmodule_addapprob_success {
            get {
                return ResourceManager.GetString("bobmodule_addapprob_success", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à hctx.
        /// </summary>
        public static string bobmodule_nocontext {
            get {
                return ResourceManager.GetString("bobmodule_nocontext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le courriel n&apos;as pas être envoyé. Il y a une erreur.
        /// </summary>
        public static string bobmodule_sendmail_errorsendmail {
            get {
                return ResourceManager.GetString("bobmodule_sendmail_errorsendmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il est obligatoire de remplir les 3 champs.
        /// </summary>
        public static string bobmodule_sendmail_fieldrequired {
            get {
                return ResourceManager.GetString("bobmodule_sendmail_fieldrequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vous n&apos;êtes pas autorisé à voir le contenu de ce module.
        /// </summary>
        public static string bobmodule_sendmail_notauthorized {
            get {
                return ResourceManager.GetString("bobmodule_sendmail_notauthorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le courriel n&apos;as pas être envoyer. Il y a une erreur avec la configuration smtp.
        /// </summary>
        public static string bobmodule_sendmail_smtpnotconfigured {
            get {
                return ResourceManager.GetString("bobmodule_sendmail_smtpnotconfigured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le courriel a bien été envoyé.
        /// </summary>
        public static string bobmodule_sendmail_success {
            get {
                return ResourceManager.GetString("bobmodule_sendmail_success", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Annuler.
        /// </summary>
        public static string bobutil_cancel {
            get {
                return ResourceManager.GetString("bobutil_cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le document a été annulé.
        /// </summary>
        public static string bobutil_cancelcomment {
            get {
                return ResourceManager.GetString("bobutil_cancelcomment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Commentaire.
        /// </summary>
        public static string bobutil_comment {
            get {
                return ResourceManager.GetString("bobutil_comment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le fichier a été effacer.
        /// </summary>
        public static string bobutil_pdf_delete {
            get {
                return ResourceManager.GetString("bobutil_pdf_delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vous ne pouvez pas accéder à ce fichier.
        /// </summary>
        public static string bobutil_pdf_noaccess {
            get {
                return ResourceManager.GetString("bobutil_pdf_noaccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucun fichier correspond à votre choix.
        /// </summary>
        public static string bobutil_pdf_noselect {
            get {
                return ResourceManager.GetString("bobutil_pdf_noselect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Oups le fichier est introuvable.
        /// </summary>
        public static string bobutil_pdf_notfound {
            get {
                return ResourceManager.GetString("bobutil_pdf_notfound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ce fichier est accessible seulement aux membres de votre unité administrative.
        /// </summary>
        public static string bobutil_pdf_private {
            get {
                return ResourceManager.GetString("bobutil_pdf_private", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Refuser.
        /// </summary>
        public static string bobutil_refuse {
            get {
                return ResourceManager.GetString("bobutil_refuse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le document a été refusé.
        /// </summary>
        public static string bobutil_refusecomment {
            get {
                return ResourceManager.GetString("bobutil_refusecomment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Valider.
        /// </summary>
        public static string bobutil_valid {
            get {
                return ResourceManager.GetString("bobutil_valid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le document a été validé.
        /// </summary>
        public static string bobutil_validcomment {
            get {
                return ResourceManager.GetString("bobutil_validcomment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Bonjour{0},&lt;br /&gt;&lt;br /&gt;
        ///Certain document requiert votre attention, il s&apos;agit des documents suivant.
        ///&lt;br /&gt;&lt;br /&gt;
        ///{1}.
        /// </summary>
        public static string mail_body {
            get {
                return ResourceManager.GetString("mail_body", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &lt;Table style=&quot;Border:1px #666 Solid;&quot;&gt;&lt;tr&gt;&lt;th&gt;Document&lt;/th&gt;&lt;th&gt;Créer le&lt;/th&gt;&lt;th&gt;Status du document&lt;/th&gt;&lt;/tr&gt;
        ///{0}
        ///&lt;/Table&gt;.
        /// </summary>
        public static string mail_body_block {
            get {
                return ResourceManager.GetString("mail_body_block", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &lt;tr&gt;&lt;td&gt;{0}&lt;/td&gt;&lt;td&gt;{1}&lt;/td&gt;&lt;td&gt;Réunion du {2}&lt;/td&gt;&lt;td&gt;{3}&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public static string mail_body_line {
            get {
                return ResourceManager.GetString("mail_body_line", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &lt;tr&gt;&lt;td&gt;{0}&lt;/td&gt;&lt;td&gt;{1}&lt;/td&gt;&lt;td&gt;{2}&lt;/td&gt;&lt;td&gt;{3}&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public static string mail_body_line_backup {
            get {
                return ResourceManager.GetString("mail_body_line_backup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &lt;tr&gt;&lt;td&gt;{0}&lt;/td&gt;&lt;td&gt;{1}&lt;/td&gt;&lt;td&gt;&lt;/td&gt;&lt;td&gt;{2}&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public static string mail_body_line_new {
            get {
                return ResourceManager.GetString("mail_body_line_new", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à &lt;tr&gt;&lt;td&gt;{0}&lt;/td&gt;&lt;td&gt;{1}&lt;/td&gt;&lt;td&gt;&lt;/td&gt;&lt;td&gt;{2}&lt;/td&gt;&lt;/tr&gt;.
        /// </summary>
        public static string mail_body_line_rappel {
            get {
                return ResourceManager.GetString("mail_body_line_rappel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Numéro de document.
        /// </summary>
        public static string mail_numdoc {
            get {
                return ResourceManager.GetString("mail_numdoc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Signature en attente.
        /// </summary>
        public static string mail_subject {
            get {
                return ResourceManager.GetString("mail_subject", resourceCulture);
            }
        }
    }
}
