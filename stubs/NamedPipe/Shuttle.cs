// Stand-in for the BrilaTo named-pipe library (BrilaTo.NamedPipe.Sync): hands items from one thread to another.
using System.Collections.Generic;

namespace BrilaTo.NamedPipe.Sync
{
    public class Shuttle<T>
    {
        readonly object gate = new object();
        List<T> items;

        public void Push(T item)
        {
            lock (gate)
            {
                (items ?? (items = new List<T>())).Add(item);
            }
        }

        /// <summary>
        /// All items pushed since the last Pop, or null when there are none.
        /// </summary>
        public List<T> Pop()
        {
            lock (gate)
            {
                var popped = items;
                items = null;
                return popped;
            }
        }
    }
}
