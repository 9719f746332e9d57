/*
 * Sorts an IQueryable by a property named at runtime. Each method builds an expression of the form
 * posting => posting.Prop and passes it to Queryable.OrderBy or OrderByDescending. The generic
 * method definitions are looked up by reflection once, in static fields. They are then closed over
 * the source type and the property type and invoked, so the sort becomes part of the query instead
 * of running at once.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melvazo.HttpServer.Modules
{
    public static class LinqExtensions
    {
        /// <summary>
        /// This picks the two-parameter overload, the one without an IComparer. Single throws
        /// during type initialization unless exactly one overload matches.
        /// </summary>
        static readonly MethodInfo OrderByMethod =
           typeof(Queryable).GetMethods()
           .Where(method => method.Name == "OrderBy")
           .Where(method => method.GetParameters().Length == 2)
           .Single();

        static readonly MethodInfo OrderByDescendingMethod =
           typeof(Queryable).GetMethods()
           .Where(method => method.Name == "OrderByDescending")
           .Where(method => method.GetParameters().Length == 2)
           .Single();

        public static IQueryable<TSource> OrderByProperty<TSource>(this IQueryable<TSource> source, string propertyName)
        {
            var parameter = Expression.Parameter(typeof(TSource), "posting");
            // This throws ArgumentException if TSource has no property with that name.
            Expression property = Expression.Property(parameter, propertyName);
            var lambda = Expression.Lambda(property, parameter);

            // Each call prints the built lambda to the console, for example "posting =>
            // posting.Name".
            Console.WriteLine(lambda);

            // For a string property Name, this closes the method as OrderBy<TSource, string>. It
            // is invoked as a static method, with a null target.
            return (IQueryable<TSource>)OrderByMethod.MakeGenericMethod(typeof(TSource), property.Type)
                                                     .Invoke(null, new object[] { source, lambda });
        }

        public static IQueryable<TSource> OrderByDescendingProperty<TSource>(this IQueryable<TSource> source, string propertyName)
        {
            var parameter = Expression.Parameter(typeof(TSource), "posting");
            Expression property = Expression.Property(parameter, propertyName);
            var lambda = Expression.Lambda(property, parameter);

            Console.WriteLine(lambda);

            return (IQueryable<TSource>)OrderByDescendingMethod.MakeGenericMethod(typeof(TSource), property.Type)
                                                     .Invoke(null, new object[] { source, lambda });
        }
    }
}
