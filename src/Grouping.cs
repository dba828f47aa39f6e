/*
 * An observable collection that also carries a read-only key. The constructor stores the key and
 * copies the given items in, keeping their order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkByAgent
{
    public class Grouping<K, T> : ObservableCollection<T>
    {
        public K Key { get; private set; }

        public Grouping(K key, IEnumerable<T> items)
        {
            Key = key;
            foreach (var item in items)
                this.Items.Add(item);
        }
    }
}
