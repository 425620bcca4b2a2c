// Stand-in for the support framework's reflection helper: calls a member of a type in an
// assembly loaded by name.
using System;
using System.Linq;
using System.Reflection;

namespace HP.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Calls a method, property or field by name through reflection.
    /// </summary>
    public static class DynamicInvoke
    {
        /// <summary>
        /// The argument array of the last call, holding its by-ref results.
        /// </summary>
        public static object[] LastParameterSet { get; private set; }

        /// <summary>
        /// Calls the member on the instance, or the static member when there is none (a new
        /// instance when createInstance is set). On failure it rethrows, or gives null when
        /// throwOnError is false.
        /// </summary>
        public static object Invoke(string assembly, string type, string member, object[] parameters = null, object instance = null, bool throwOnError = true, bool createInstance = false)
        {
            LastParameterSet = parameters;
            try
            {
                Type target = Assembly.Load(assembly).GetType(type, true);
                if (instance == null && createInstance)
                {
                    instance = Activator.CreateInstance(target);
                }
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | (instance == null ? BindingFlags.Static : BindingFlags.Instance);
                int count = (parameters == null) ? 0 : parameters.Length;
                MethodInfo method = target.GetMethods(flags).FirstOrDefault(m => m.Name == member && m.GetParameters().Length == count);
                if (method != null)
                {
                    return method.Invoke(instance, parameters);
                }
                PropertyInfo property = target.GetProperty(member, flags);
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }
                FieldInfo field = target.GetField(member, flags);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
                throw new MissingMemberException(type, member);
            }
            catch (Exception e)
            {
                if (!throwOnError)
                {
                    return null;
                }
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    throw e.InnerException;
                }
                throw;
            }
        }
    }
}
