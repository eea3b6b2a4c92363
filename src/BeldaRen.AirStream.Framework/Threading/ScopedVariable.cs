namespace BeldaRen.AirStream.Framework.Threading
{
    /// <summary>
    /// A value set for the scope of an operation, such as the remote peer of the call being dispatched.
    /// </summary>
    public class ScopedVariable<T>
    {
        public ScopedVariable(T value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Set only by the constructor, so a new scope needs a new instance.
        /// </summary>
        public T Value { get; private set; }
    }
}
