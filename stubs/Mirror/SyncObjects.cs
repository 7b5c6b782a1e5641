// Stand-in for Mirror: SyncObject and the synced collections (SyncList, SyncDictionary, SyncHashSet, ...),
// real collections whose callbacks fire on every change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    /// <summary>A collection a NetworkBehaviour keeps in sync; records changes while the server observes it.</summary>
    public abstract class SyncObject
    {
        public Action OnDirty;
        /// <summary>
        /// This stub defaults to false, unlike Mirror, where the default returns true. So a
        /// collection that no NetworkBehaviour has hooked up records no changes, never raises
        /// OnDirty and sends empty deltas, while its local callbacks still fire.
        /// </summary>
        public Func<bool> IsRecording = () => false;
        public Func<bool> IsWritable = () => true;

        public abstract void ClearChanges();
        public abstract void OnSerializeAll(NetworkWriter writer);
        public abstract void OnSerializeDelta(NetworkWriter writer);
        public abstract void OnDeserializeAll(NetworkReader reader);
        public abstract void OnDeserializeDelta(NetworkReader reader);
        public abstract void Reset();
    }

    public class SyncList<T> : SyncObject, IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte
        {
            OP_ADD,
            OP_SET,
            OP_INSERT,
            OP_REMOVEAT,
            OP_CLEAR
        }

        public Action<int> OnAdd;
        public Action<int> OnInsert;
        public Action<int, T> OnSet;
        public Action<int, T> OnRemove;
        public Action OnClear;
        public Action<Operation, int, T> OnChange;

        public delegate void SyncListChanged(Operation op, int itemIndex, T oldItem, T newItem);

        public event SyncListChanged Callback;

        readonly IList<T> objects;
        readonly IEqualityComparer<T> comparer;

        struct Change
        {
            internal Operation operation;
            internal int index;
            internal T item;
        }

        readonly List<Change> changes = new List<Change>();

        public int Count => objects.Count;

        public bool IsReadOnly => !IsWritable();

        public SyncList() : this(EqualityComparer<T>.Default)
        {
        }

        public SyncList(IEqualityComparer<T> comparer)
        {
            this.comparer = comparer ?? EqualityComparer<T>.Default;
            objects = new List<T>();
        }

        public SyncList(IList<T> objects, IEqualityComparer<T> comparer = null)
        {
            this.comparer = comparer ?? EqualityComparer<T>.Default;
            this.objects = objects;
        }

        public override void ClearChanges() => changes.Clear();

        public override void Reset()
        {
            changes.Clear();
            objects.Clear();
        }

        void AddOperation(Operation op, int itemIndex, T oldItem, T newItem, bool checkAccess)
        {
            if (checkAccess && IsReadOnly)
            {
                throw new InvalidOperationException("Synclists can only be modified by the owner.");
            }
            if (IsRecording())
            {
                changes.Add(new Change { operation = op, index = itemIndex, item = newItem });
                OnDirty?.Invoke();
            }
            switch (op)
            {
                case Operation.OP_ADD:
                    OnAdd?.Invoke(itemIndex);
                    OnChange?.Invoke(op, itemIndex, default);
                    break;
                case Operation.OP_INSERT:
                    OnInsert?.Invoke(itemIndex);
                    OnChange?.Invoke(op, itemIndex, default);
                    break;
                case Operation.OP_SET:
                    OnSet?.Invoke(itemIndex, oldItem);
                    OnChange?.Invoke(op, itemIndex, oldItem);
                    break;
                case Operation.OP_REMOVEAT:
                    OnRemove?.Invoke(itemIndex, oldItem);
                    OnChange?.Invoke(op, itemIndex, oldItem);
                    break;
                case Operation.OP_CLEAR:
                    OnClear?.Invoke();
                    OnChange?.Invoke(op, -1, default);
                    break;
            }
            Callback?.Invoke(op, itemIndex, oldItem, newItem);
        }

        public override void OnSerializeAll(NetworkWriter writer)
        {
            writer.WriteUInt((uint)objects.Count);
            for (int i = 0; i < objects.Count; i++)
            {
                writer.Write(objects[i]);
            }
            writer.WriteUInt((uint)changes.Count);
        }

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                Change change = changes[i];
                writer.WriteByte((byte)change.operation);
                switch (change.operation)
                {
                    case Operation.OP_ADD:
                        writer.Write(change.item);
                        break;
                    case Operation.OP_CLEAR:
                        break;
                    case Operation.OP_REMOVEAT:
                        writer.WriteUInt((uint)change.index);
                        break;
                    case Operation.OP_INSERT:
                    case Operation.OP_SET:
                        writer.WriteUInt((uint)change.index);
                        writer.Write(change.item);
                        break;
                }
            }
        }

        public override void OnDeserializeAll(NetworkReader reader)
        {
            int count = (int)reader.ReadUInt();
            objects.Clear();
            changes.Clear();
            for (int i = 0; i < count; i++)
            {
                objects.Add(reader.Read<T>());
            }
            // This stub reads the trailing change count and drops it, so every change in the next
            // delta is applied, including changes this full state already holds. Mirror keeps the
            // count and skips that many changes in the following delta.
            reader.ReadUInt();
        }

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            int changesCount = (int)reader.ReadUInt();
            for (int i = 0; i < changesCount; i++)
            {
                Operation operation = (Operation)reader.ReadByte();
                int index = 0;
                T oldItem = default;
                T newItem = default;
                switch (operation)
                {
                    case Operation.OP_ADD:
                        newItem = reader.Read<T>();
                        index = objects.Count;
                        objects.Add(newItem);
                        break;
                    case Operation.OP_CLEAR:
                        AddOperation(Operation.OP_CLEAR, 0, default, default, false);
                        objects.Clear();
                        continue;
                    case Operation.OP_INSERT:
                        index = (int)reader.ReadUInt();
                        newItem = reader.Read<T>();
                        objects.Insert(index, newItem);
                        break;
                    case Operation.OP_REMOVEAT:
                        index = (int)reader.ReadUInt();
                        oldItem = objects[index];
                        objects.RemoveAt(index);
                        break;
                    case Operation.OP_SET:
                        index = (int)reader.ReadUInt();
                        newItem = reader.Read<T>();
                        oldItem = objects[index];
                        objects[index] = newItem;
                        break;
                }
                AddOperation(operation, index, oldItem, newItem, false);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            AddOperation(Operation.OP_ADD, objects.Count - 1, default, item, true);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T entry in range)
            {
                Add(entry);
            }
        }

        /// <summary>The callbacks run before the items go, so handlers can still read them.</summary>
        public void Clear()
        {
            AddOperation(Operation.OP_CLEAR, 0, default, default, true);
            objects.Clear();
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);

        public int IndexOf(T item)
        {
            for (int i = 0; i < objects.Count; ++i)
            {
                if (comparer.Equals(item, objects[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public int FindIndex(Predicate<T> match)
        {
            for (int i = 0; i < objects.Count; ++i)
            {
                if (match(objects[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public T Find(Predicate<T> match)
        {
            int i = FindIndex(match);
            return i != -1 ? objects[i] : default;
        }

        public List<T> FindAll(Predicate<T> match)
        {
            List<T> results = new List<T>();
            for (int i = 0; i < objects.Count; ++i)
            {
                if (match(objects[i]))
                {
                    results.Add(objects[i]);
                }
            }
            return results;
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            AddOperation(Operation.OP_INSERT, index, default, item, true);
        }

        public void InsertRange(int index, IEnumerable<T> range)
        {
            foreach (T entry in range)
            {
                Insert(index, entry);
                index++;
            }
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            bool result = index >= 0;
            if (result)
            {
                RemoveAt(index);
            }
            return result;
        }

        public void RemoveAt(int index)
        {
            T oldItem = objects[index];
            objects.RemoveAt(index);
            AddOperation(Operation.OP_REMOVEAT, index, oldItem, default, true);
        }

        public int RemoveAll(Predicate<T> match)
        {
            List<T> toRemove = new List<T>();
            for (int i = 0; i < objects.Count; ++i)
            {
                if (match(objects[i]))
                {
                    toRemove.Add(objects[i]);
                }
            }
            foreach (T entry in toRemove)
            {
                Remove(entry);
            }
            return toRemove.Count;
        }

        public T this[int i]
        {
            get => objects[i];
            set
            {
                if (!comparer.Equals(objects[i], value))
                {
                    T oldItem = objects[i];
                    objects[i] = value;
                    AddOperation(Operation.OP_SET, i, oldItem, value, true);
                }
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator(this);

        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

        public struct Enumerator : IEnumerator<T>
        {
            readonly SyncList<T> list;
            int index;

            public T Current { get; private set; }

            public Enumerator(SyncList<T> list)
            {
                this.list = list;
                index = -1;
                Current = default;
            }

            public bool MoveNext()
            {
                if (++index >= list.Count)
                {
                    return false;
                }
                Current = list[index];
                return true;
            }

            public void Reset() => index = -1;

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }

    public class SyncIDictionary<TKey, TValue> : SyncObject, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public enum Operation : byte
        {
            OP_ADD,
            OP_CLEAR,
            OP_REMOVE,
            OP_SET
        }

        public Action<TKey> OnAdd;
        public Action<TKey, TValue> OnSet;
        public Action<TKey, TValue> OnRemove;
        public Action OnClear;
        public Action<Operation, TKey, TValue> OnChange;

        public delegate void SyncDictionaryChanged(Operation op, TKey key, TValue item);

        public event SyncDictionaryChanged Callback;

        protected readonly IDictionary<TKey, TValue> objects;

        struct Change
        {
            internal Operation operation;
            internal TKey key;
            internal TValue item;
        }

        readonly List<Change> changes = new List<Change>();

        public SyncIDictionary(IDictionary<TKey, TValue> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public bool IsReadOnly => !IsWritable();

        public ICollection<TKey> Keys => objects.Keys;

        public ICollection<TValue> Values => objects.Values;

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => objects.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => objects.Values;

        public override void ClearChanges() => changes.Clear();

        public override void Reset()
        {
            changes.Clear();
            objects.Clear();
        }

        void AddOperation(Operation op, TKey key, TValue item, TValue oldItem, bool checkAccess)
        {
            if (checkAccess && IsReadOnly)
            {
                throw new InvalidOperationException("SyncDictionaries can only be modified by the owner.");
            }
            if (IsRecording())
            {
                changes.Add(new Change { operation = op, key = key, item = item });
                OnDirty?.Invoke();
            }
            switch (op)
            {
                case Operation.OP_ADD:
                    OnAdd?.Invoke(key);
                    OnChange?.Invoke(op, key, item);
                    break;
                case Operation.OP_SET:
                    OnSet?.Invoke(key, oldItem);
                    OnChange?.Invoke(op, key, oldItem);
                    break;
                case Operation.OP_REMOVE:
                    OnRemove?.Invoke(key, oldItem);
                    OnChange?.Invoke(op, key, oldItem);
                    break;
                case Operation.OP_CLEAR:
                    OnClear?.Invoke();
                    OnChange?.Invoke(op, default, default);
                    break;
            }
            Callback?.Invoke(op, key, item);
        }

        public override void OnSerializeAll(NetworkWriter writer)
        {
            writer.WriteUInt((uint)objects.Count);
            foreach (KeyValuePair<TKey, TValue> syncItem in objects)
            {
                writer.Write(syncItem.Key);
                writer.Write(syncItem.Value);
            }
            writer.WriteUInt((uint)changes.Count);
        }

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                Change change = changes[i];
                writer.WriteByte((byte)change.operation);
                switch (change.operation)
                {
                    case Operation.OP_ADD:
                    case Operation.OP_SET:
                        writer.Write(change.key);
                        writer.Write(change.item);
                        break;
                    case Operation.OP_REMOVE:
                        writer.Write(change.key);
                        break;
                    case Operation.OP_CLEAR:
                        break;
                }
            }
        }

        public override void OnDeserializeAll(NetworkReader reader)
        {
            int count = (int)reader.ReadUInt();
            objects.Clear();
            changes.Clear();
            for (int i = 0; i < count; i++)
            {
                TKey key = reader.Read<TKey>();
                TValue obj = reader.Read<TValue>();
                objects.Add(key, obj);
            }
            // As with SyncList, this stub discards the change count, where Mirror uses it to skip
            // the changes already contained in this full state, so a later delta applies them
            // again here.
            reader.ReadUInt();
        }

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            int changesCount = (int)reader.ReadUInt();
            for (int i = 0; i < changesCount; i++)
            {
                Operation operation = (Operation)reader.ReadByte();
                TKey key = default;
                TValue item = default;
                TValue oldItem = default;
                switch (operation)
                {
                    case Operation.OP_ADD:
                    case Operation.OP_SET:
                        key = reader.Read<TKey>();
                        item = reader.Read<TValue>();
                        if (objects.TryGetValue(key, out oldItem))
                        {
                            objects[key] = item;
                            AddOperation(Operation.OP_SET, key, item, oldItem, false);
                        }
                        else
                        {
                            objects[key] = item;
                            AddOperation(Operation.OP_ADD, key, item, default, false);
                        }
                        break;
                    case Operation.OP_CLEAR:
                        AddOperation(Operation.OP_CLEAR, default, default, default, false);
                        objects.Clear();
                        break;
                    case Operation.OP_REMOVE:
                        key = reader.Read<TKey>();
                        if (objects.TryGetValue(key, out oldItem))
                        {
                            objects.Remove(key);
                            AddOperation(Operation.OP_REMOVE, key, oldItem, oldItem, false);
                        }
                        break;
                }
            }
        }

        /// <summary>The callbacks run before the entries go, so handlers can still read them.</summary>
        public void Clear()
        {
            AddOperation(Operation.OP_CLEAR, default, default, default, true);
            objects.Clear();
        }

        public bool ContainsKey(TKey key) => objects.ContainsKey(key);

        public bool Remove(TKey key)
        {
            if (objects.TryGetValue(key, out TValue oldItem) && objects.Remove(key))
            {
                AddOperation(Operation.OP_REMOVE, key, oldItem, oldItem, true);
                return true;
            }
            return false;
        }

        public TValue this[TKey i]
        {
            get => objects[i];
            set
            {
                if (ContainsKey(i))
                {
                    TValue oldItem = objects[i];
                    objects[i] = value;
                    AddOperation(Operation.OP_SET, i, value, oldItem, true);
                }
                else
                {
                    objects[i] = value;
                    AddOperation(Operation.OP_ADD, i, value, default, true);
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value) => objects.TryGetValue(key, out value);

        public void Add(TKey key, TValue value)
        {
            objects.Add(key, value);
            AddOperation(Operation.OP_ADD, key, value, default, true);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return TryGetValue(item.Key, out TValue val) && EqualityComparer<TValue>.Default.Equals(val, item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (arrayIndex < 0 || arrayIndex > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayIndex), "Array Index Out of Range");
            }
            if (array.Length - arrayIndex < Count)
            {
                throw new ArgumentException("The number of items in the SyncDictionary is greater than the available space from arrayIndex to the end of the destination array");
            }
            int i = arrayIndex;
            foreach (KeyValuePair<TKey, TValue> item in objects)
            {
                array[i] = item;
                i++;
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            bool result = objects.Remove(item.Key);
            if (result)
            {
                AddOperation(Operation.OP_REMOVE, item.Key, item.Value, item.Value, true);
            }
            return result;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncDictionary<TKey, TValue> : SyncIDictionary<TKey, TValue>
    {
        public SyncDictionary() : base(new Dictionary<TKey, TValue>())
        {
        }

        public SyncDictionary(IEqualityComparer<TKey> eq) : base(new Dictionary<TKey, TValue>(eq))
        {
        }

        public SyncDictionary(IDictionary<TKey, TValue> d) : base(new Dictionary<TKey, TValue>(d))
        {
        }

        public new Dictionary<TKey, TValue>.ValueCollection Values => ((Dictionary<TKey, TValue>)objects).Values;

        public new Dictionary<TKey, TValue>.KeyCollection Keys => ((Dictionary<TKey, TValue>)objects).Keys;

        public new Dictionary<TKey, TValue>.Enumerator GetEnumerator() => ((Dictionary<TKey, TValue>)objects).GetEnumerator();
    }

    public class SyncSet<T> : SyncObject, ISet<T>
    {
        public enum Operation : byte
        {
            OP_ADD,
            OP_REMOVE,
            OP_CLEAR
        }

        public Action<T> OnAdd;
        public Action<T> OnRemove;
        public Action OnClear;
        public Action<Operation, T> OnChange;

        public delegate void SyncSetChanged(Operation op, T item);

        public event SyncSetChanged Callback;

        protected readonly ISet<T> objects;

        struct Change
        {
            internal Operation operation;
            internal T item;
        }

        readonly List<Change> changes = new List<Change>();

        public int Count => objects.Count;

        public bool IsReadOnly => !IsWritable();

        public SyncSet(ISet<T> objects)
        {
            this.objects = objects;
        }

        public override void ClearChanges() => changes.Clear();

        public override void Reset()
        {
            changes.Clear();
            objects.Clear();
        }

        void AddOperation(Operation op, T oldItem, T newItem, bool checkAccess)
        {
            if (checkAccess && IsReadOnly)
            {
                throw new InvalidOperationException("SyncSets can only be modified by the owner.");
            }
            if (IsRecording())
            {
                changes.Add(new Change { operation = op, item = newItem });
                OnDirty?.Invoke();
            }
            switch (op)
            {
                case Operation.OP_ADD:
                    OnAdd?.Invoke(newItem);
                    OnChange?.Invoke(op, newItem);
                    Callback?.Invoke(op, newItem);
                    break;
                case Operation.OP_REMOVE:
                    OnRemove?.Invoke(oldItem);
                    OnChange?.Invoke(op, oldItem);
                    Callback?.Invoke(op, oldItem);
                    break;
                case Operation.OP_CLEAR:
                    OnClear?.Invoke();
                    OnChange?.Invoke(op, default);
                    Callback?.Invoke(op, default);
                    break;
            }
        }

        public override void OnSerializeAll(NetworkWriter writer)
        {
            writer.WriteUInt((uint)objects.Count);
            foreach (T obj in objects)
            {
                writer.Write(obj);
            }
            writer.WriteUInt((uint)changes.Count);
        }

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                Change change = changes[i];
                writer.WriteByte((byte)change.operation);
                if (change.operation != Operation.OP_CLEAR)
                {
                    writer.Write(change.item);
                }
            }
        }

        public override void OnDeserializeAll(NetworkReader reader)
        {
            int count = (int)reader.ReadUInt();
            objects.Clear();
            changes.Clear();
            for (int i = 0; i < count; i++)
            {
                objects.Add(reader.Read<T>());
            }
            // This stub drops the change count, as the list and dictionary do, where Mirror skips
            // that many changes in the next delta. Re-adding an item that is already in the set
            // makes the HashSet return false, but the OP_ADD callbacks still fire.
            reader.ReadUInt();
        }

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            int changesCount = (int)reader.ReadUInt();
            for (int i = 0; i < changesCount; i++)
            {
                Operation operation = (Operation)reader.ReadByte();
                switch (operation)
                {
                    case Operation.OP_ADD:
                        T newItem = reader.Read<T>();
                        objects.Add(newItem);
                        AddOperation(Operation.OP_ADD, default, newItem, false);
                        break;
                    case Operation.OP_REMOVE:
                        T oldItem = reader.Read<T>();
                        objects.Remove(oldItem);
                        AddOperation(Operation.OP_REMOVE, oldItem, default, false);
                        break;
                    case Operation.OP_CLEAR:
                        AddOperation(Operation.OP_CLEAR, default, default, false);
                        objects.Clear();
                        break;
                }
            }
        }

        public bool Add(T item)
        {
            if (objects.Add(item))
            {
                AddOperation(Operation.OP_ADD, default, item, true);
                return true;
            }
            return false;
        }

        void ICollection<T>.Add(T item) => Add(item);

        /// <summary>The callbacks run before the items go, so handlers can still read them.</summary>
        public void Clear()
        {
            AddOperation(Operation.OP_CLEAR, default, default, true);
            objects.Clear();
        }

        public bool Contains(T item) => objects.Contains(item);

        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);

        public bool Remove(T item)
        {
            if (objects.Remove(item))
            {
                AddOperation(Operation.OP_REMOVE, item, default, true);
                return true;
            }
            return false;
        }

        public IEnumerator<T> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void ExceptWith(IEnumerable<T> other)
        {
            if (other == this)
            {
                Clear();
                return;
            }
            foreach (T element in other)
            {
                Remove(element);
            }
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            HashSet<T> otherSet = new HashSet<T>(other);
            foreach (T element in new List<T>(objects))
            {
                if (!otherSet.Contains(element))
                {
                    Remove(element);
                }
            }
        }

        public bool IsProperSubsetOf(IEnumerable<T> other) => objects.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<T> other) => objects.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<T> other) => objects.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<T> other) => objects.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<T> other) => objects.Overlaps(other);
        public bool SetEquals(IEnumerable<T> other) => objects.SetEquals(other);

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            if (other == this)
            {
                Clear();
                return;
            }
            foreach (T element in other)
            {
                if (!Remove(element))
                {
                    Add(element);
                }
            }
        }

        public void UnionWith(IEnumerable<T> other)
        {
            if (other != this)
            {
                foreach (T element in other)
                {
                    Add(element);
                }
            }
        }
    }

    public class SyncHashSet<T> : SyncSet<T>
    {
        public SyncHashSet() : this(EqualityComparer<T>.Default)
        {
        }

        public SyncHashSet(IEqualityComparer<T> comparer) : base(new HashSet<T>(comparer ?? EqualityComparer<T>.Default))
        {
        }

        public new HashSet<T>.Enumerator GetEnumerator() => ((HashSet<T>)objects).GetEnumerator();
    }
}
