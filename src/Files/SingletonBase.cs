namespace Files
{
    /// <summary>
    /// One object of T for the whole editor session, made on first use; the start calls
    /// OnPrepare before a run and OnFinish after it.
    /// </summary>
    internal abstract class SingletonBase<T> where T : SingletonBase<T>, new()
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                    instance = new T();

                return instance;
            }
        }

        public abstract void OnPrepare();

        public abstract void OnFinish();
    }
}
