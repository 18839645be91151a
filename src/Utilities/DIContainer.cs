using System;
using System.Collections.Generic;

namespace Utilities
{
    /// <summary>
    /// The container in which the caller registers the logger, the data accessors and the job
    /// engines under a key. Each resolve builds a new object from the registered factory.
    /// </summary>
    public static class DIContainer
    {
        #region Private Members
        private static readonly Dictionary<string, Func<object>> m_factories = new Dictionary<string, Func<object>>();
        #endregion

        #region Public Methods
        public static void Register<T>(string key, Func<T> create)
        {
            m_factories[key] = () => create();
        }

        public static T Resolve<T>(string key)
        {
            Func<object> create;
            if (!m_factories.TryGetValue(key, out create))
            {
                throw new KeyNotFoundException(String.Format(UtilitiesResource.NotRegistered, key));
            }
            return (T)create();
        }
        #endregion
    }
}
