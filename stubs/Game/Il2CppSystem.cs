// Stand-in for the game's IL2CPP base library (Il2CppSystem): the managed forms of its object and list types.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);

        public Enumerator GetEnumerator() => new Enumerator(_items.ToArray());
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.ToArray().GetEnumerator();

        /// <summary>Walks a snapshot of the list taken when enumeration began.</summary>
        public struct Enumerator
        {
            private readonly T[] _snapshot;
            private int _index;

            internal Enumerator(T[] snapshot) { _snapshot = snapshot; _index = -1; }

            public T Current => _snapshot[_index];
            public bool MoveNext() => ++_index < _snapshot.Length;
        }
    }
}

namespace Il2CppSystem.Diagnostics
{
    // The mod imports this type under an alias and calls nothing in it.
    public class Stopwatch : Object { }
}
