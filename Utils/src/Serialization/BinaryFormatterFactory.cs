using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Utils.Serialization
{
    /// <summary>
    /// Binary formatters for records made of the given types.
    /// </summary>
    public static class BinaryFormatterFactory
    {
        /// <summary>
        /// A formatter for records of <typeparamref name="T1"/> and <typeparamref name="T2"/>; both must be
        /// serializable.
        /// </summary>
        public static BinaryFormatter CreateWith<T1, T2>()
        {
            foreach (Type type in new[] { typeof(T1), typeof(T2) })
            {
                if (!type.IsSerializable)
                {
                    throw new SerializationException(type.FullName + " is not serializable.");
                }
            }
            return new BinaryFormatter();
        }
    }
}
