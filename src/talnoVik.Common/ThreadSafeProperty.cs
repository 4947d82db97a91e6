namespace talnoVik.Common
{
    /// <summary>
    /// A class to simplify the use of threading locks around a single property.
    /// </summary>
    /// <typeparam name="T">The type of the property.</typeparam>
    public sealed class ThreadSafeProperty<T>
    {
        private T _property;

        /// <summary>
        /// A private lock object means outside code can never take this lock.
        /// </summary>
        private readonly object _propertyLock = new object();

        /// <summary>
        /// Creates an instance of a ThreadSafeProperty of type T.
        /// </summary>
        public ThreadSafeProperty()
        {
            
        }

        /// <summary>
        /// Creates an instance of a ThreadSafeProperty of type T with the supplied value.
        /// </summary>
        /// <param name="value">A value with which the ThreadSafeProperty should be initialised with.</param>
        public ThreadSafeProperty(T value)
        {
            Set(value);
        }

        /// <summary>
        /// Gets the current value of the property.
        /// </summary>
        public T Get()
        {
            lock (_propertyLock)
            {
                // Only the stored reference is guarded. A reference-type value can still be
                // changed through that reference outside the lock.
                return _property;
            }
        }

        /// <summary>
        /// Sets the value of the property.
        /// </summary>
        /// <param name="value">The value to set the property to.</param>
        public void Set(T value)
        {
            lock (_propertyLock)
            {
                _property = value;
            }
        }

        /// <summary>
        /// Checks if the current property is equal to the passed value.
        /// </summary>
        /// <param name="value">Value to check</param>
        /// <returns>If the values match, true; otherwise false.</returns>
        public bool IsEqualTo(T value)
        {
            // The comparison runs under the lock so the value can't change partway through.
            // Equals(object, object) treats two nulls as equal.
            lock (_propertyLock)
            {
                return Equals(_property, value);
            }
        }
    }
}
