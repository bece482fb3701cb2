/*
 * Keeps a process-wide count of live agents and gives each one its own ExWrapper adaptor. All
 * state is static and guarded by one lock, so every counter instance shares it. Each
 * IncrementAgents call must be matched by a DecrementAgents call on the wrapper it returned.
 */
using System.Threading;
using ExAdaptorLib;
using Exclaimer;


namespace FenteTra
{
    //This class just manages the number of agents still running. 
    public class CAgentCounter
    {
        static object m_syncLock = new object();
        static long m_numAgents = 0;
        static FreeThreadedUIHelper m_staticHelper;

        public CAgentCounter()
        {
            lock (m_syncLock)
            {
                // The helper is created under the lock, so only the first counter in the process
                // makes it and later constructions reuse it.
                if (m_staticHelper == null)
                {
                    m_staticHelper = new FreeThreadedUIHelper();
                }
            }
        }

        public ExWrapper IncrementAgents()
        {
            lock (m_syncLock)
            {
                Interlocked.Increment(ref m_numAgents);                
                ExWrapper ew = new ExWrapper();
                ew.CountManagedAgents(1);
                return ew;
            }
        }

        public void DecrementAgents(ExWrapper wrapper)
        {
            lock (m_syncLock)
            {                
                wrapper.CountManagedAgents(-1);           
                // The result is read inside the lock, so only the caller whose decrement brings
                // the count to zero calls ReleaseMelmetoSinks.
                if (Interlocked.Decrement(ref m_numAgents) == 0)
                {                                     
                    wrapper.ReleaseMelmetoSinks();
                }
                wrapper.Complete();
                if (System.Runtime.InteropServices.Marshal.IsComObject(wrapper))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wrapper);
            }
        }
    }
}
