using System;

namespace Torlanex.Warpper
{
    /// <summary>
    /// Gives T one instance, created on first use and thread-safely. T may keep its constructor
    /// private: the instance is made through reflection with non-public constructors allowed.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => instance.Value;
    }
}
