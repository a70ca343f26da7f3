using System.Threading;

namespace PublicUtil
{
    /// <summary>Machine-wide named objects, to keep one copy of a program running.</summary>
    public class GlobalLock
    {
        /// <summary>
        /// Opens or creates the semaphore "Global\name"; alreadyExists tells that another copy
        /// created it first.
        /// </summary>
        public static Semaphore CreateSemaphore(string name, out bool alreadyExists)
        {
            bool createdNew;
            Semaphore semaphore = new Semaphore(1, 1, "Global\\" + name, out createdNew);
            alreadyExists = !createdNew;
            return semaphore;
        }
    }
}
