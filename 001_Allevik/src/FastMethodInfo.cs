/*
 * Wraps a reflected method in a compiled expression-tree delegate so it can be called repeatedly
 * with an untyped instance and an argument array. The constructor builds the call once and stores
 * a single object-returning delegate, and Invoke forwards to it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Allevik
{
    public class FastMethodInfo
    {
        public FastMethodInfo(MethodInfo methodInfo)
        {
            var instance = Expression.Parameter(typeof(object), "instance");
            var arguments = Expression.Parameter(typeof(object[]), "arguments");

            var parameterTypes = new List<Expression>();

            var parameters = methodInfo.GetParameters();
            for (var i = 0; i < parameters.Length; i++)
            {
                var param = parameters[i];
                // Element i is cast to parameter i's type, so the array needs at least one
                // convertible entry per parameter.
                parameterTypes.Add(Expression.Convert(Expression.ArrayIndex(arguments, Expression.Constant(i)), param.ParameterType));
            }

            // Static methods get no target expression, so the instance argument is ignored for
            // them.
            var methodCall = Expression.Call(methodInfo.IsStatic ? null : Expression.Convert(instance, methodInfo.DeclaringType), methodInfo, parameterTypes);
            if (methodCall.Type == typeof(void))
            {
                // Action returning void
                var voidDelegate = Expression.Lambda<VoidDelegate>(
                    methodCall,
                    instance,
                    arguments).Compile();

                // Void methods are wrapped to return null, so one delegate shape serves both
                // cases.
                Delegate = (i, a) =>
                {
                    voidDelegate(i, a);
                    return null;
                };
            }
            else
            {
                // Func returning a value
                Delegate = Expression.Lambda<ReturnValueDelegate>(
                    Expression.Convert(methodCall, typeof(object)),
                    instance,
                    arguments).Compile();
            }
        }

        private delegate object ReturnValueDelegate(object instance, object[] arguments);
        private delegate void VoidDelegate(object instance, object[] arguments);

        private ReturnValueDelegate Delegate { get; }

        public object Invoke(object instance, params object[] arguments) => this.Delegate.Invoke(instance, arguments);
    }
}
