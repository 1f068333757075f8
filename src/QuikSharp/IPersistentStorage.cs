namespace QuikSharp
{
    /// <summary>
    /// User data storage - key/value dictionary. You may get old data sent to strategy earlier. Save it here for future use
    /// </summary>
    public interface IPersistentStorage
    {
        /// <summary>
        /// Put data into storage with assigned key
        /// </summary>
        void Set<T>(string key, T value);

        /// <summary>
        /// Get data with key 
        /// </summary>
        T Get<T>(string key);
        /// <summary>
        /// Returns true if specified key was found in storage
        /// </summary>
        bool Contains(string key);

        /// <summary>
        /// Remove data from storage by key
        /// </summary>
        bool Remove(string key);
    }
}
