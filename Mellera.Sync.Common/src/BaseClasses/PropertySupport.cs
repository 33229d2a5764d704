/*
 * Turns a lambda such as () => IsBusy into the string "IsBusy". Only a read of a non-static
 * property is accepted, and every other shape of lambda throws an ArgumentException.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Mellera.Sync.Common.BaseClasses
{
    public static class PropertySupport
    {
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (null == propertyExpression)
                throw new ArgumentNullException("propertyExpression");

            // The body must be a plain member access. A lambda such as () => GetName() or () => 5
            // fails here.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (null == memberExpression)
                throw new ArgumentException("No such members", "propertyExpression");

            var propertyInfo = memberExpression.Member as PropertyInfo;
            if (propertyInfo == null)
                throw new ArgumentException("No such property", "propertyExpression");

            // Passing true to GetGetMethod also finds a non-public getter, so private getters pass
            // this check.
            if (propertyInfo.GetGetMethod(true).IsStatic)
                throw new ArgumentException("Not static", "propertyExpression");

            return memberExpression.Member.Name;
        }
    }
}
