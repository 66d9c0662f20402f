/*
 * Keeps users and groups indexed by id and by name, and exposes them as a dictionary keyed by id.
 * Every insert goes through SafeAdd. SafeAdd requires the key to equal the object's Id and each
 * name to belong to only one id, and it drops the old name when an id is stored again, so the two
 * maps stay in step. Lookups by name pass through the name map to the id map. A missing id or name
 * reads as null instead of throwing. Enumeration, Keys, Values and Count all come from the id map.
 */
using System;
using System.Linq;
using TracerX;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Core.Database;
using System.Collections.Generic;

namespace Melretro.Newsfeed.Service
{
    /// <summary>
    /// The cache of users and groups
    /// </summary>
    internal class DirectoryCache : IDictionary<int, IDirectoryObject>
    {
        private Dictionary<int, IDirectoryObject> idcache;
        /// <summary>
        /// Name-to-id index. Each name maps to exactly one id that is also held in idcache.
        /// </summary>
        private Dictionary<string, int> namecache;

        internal DirectoryCache()
        {
            this.idcache = new Dictionary<int, IDirectoryObject>();
            this.namecache = new Dictionary<string, int>();
        }

        public void Add(int key, IDirectoryObject value)
        {
            SafeAdd(key, value);
        }

        /// <summary>
        /// Storing an existing id under a new name also frees the old name. For example, renaming
        /// id 7 from "a" to "b" removes "a", so another id can then take it.
        /// </summary>
        private void SafeAdd(int key, IDirectoryObject value)
        {
            // A null value throws here, before either map changes.
            if (key != value.Id)
            {
                throw new ProcessException(
                    ProcessExceptionType.GeneralError, "key and value id must match");
            }

            IDirectoryObject obj;
            int other;
            // If the new name belongs to another id, DuplicateName is thrown before anything is
            // removed, so the entry for key stays.
            if (this.namecache.TryGetValue(value.Name, out other) && other != key)
            {
                throw new ProcessException(
                    ProcessExceptionType.DuplicateName,
                    string.Format("Duplicate name ({0}) in directory cache", value.Name));
            }
            if (this.idcache.TryGetValue(key, out obj))
            {
                // Remove both 
                this.idcache.Remove(key);
                this.namecache.Remove(obj.Name);
            }

            // Save both.
            this.idcache.Add(key, value);
            this.namecache.Add(value.Name, key);
        }

        public bool Remove(int id)
        {
            IDirectoryObject deleted;
            if (this.idcache.TryGetValue(id, out deleted))
            {
                this.namecache.Remove(deleted.Name);
                return this.idcache.Remove(id);
            }
            return false;
        }

        /// <summary>
        /// Resolves the name to an id and removes by id, so both maps are updated. Returns false
        /// when the name is unknown.
        /// </summary>
        public bool Remove(string name)
        {
            int key;
            return (this.namecache.TryGetValue(name, out key) && this.Remove(key));
        }

        public bool ContainsKey(int key)
        {
            return this.idcache.ContainsKey(key);
        }

        public bool ContainsKey(string name)
        {
            return this.namecache.ContainsKey(name);
        }

        public ICollection<int> Keys
        {
            get { return this.idcache.Keys; }
        }

        public bool TryGetValue(int key, out IDirectoryObject value)
        {
            return this.idcache.TryGetValue(key, out value);
        }

        public ICollection<IDirectoryObject> Values
        {
            get { return this.idcache.Values; }
        }

        /// <summary>
        /// Unlike Dictionary, a missing id gives null rather than KeyNotFoundException. The setter
        /// goes through Add, so it can throw on a key mismatch or a duplicate name.
        /// </summary>
        public IDirectoryObject this[int key]
        {
            get
            {
                IDirectoryObject obj = null;
                this.idcache.TryGetValue(key, out obj);
                return obj;
            }
            set { this.Add(key, value); }
        }

        public IDirectoryObject this[string name]
        {
            get
            {
                int key;
                if (this.namecache.TryGetValue(name, out key))
                {
                    return this.idcache[key];
                }
                return null;
            }
            // The name argument is ignored. The object is stored under its own Id and Name.
            set { this.Add(value.Id, value); }
        }

        public void Add(KeyValuePair<int, IDirectoryObject> item)
        {
            this.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            this.idcache.Clear();
            this.namecache.Clear();
        }

        /// <summary>
        /// The pair is checked against the id map only, and both key and value must match.
        /// </summary>
        public bool Contains(KeyValuePair<int, IDirectoryObject> item)
        {
            return this.idcache.Contains(item);
        }

        public void CopyTo(KeyValuePair<int, IDirectoryObject>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<int, IDirectoryObject>>)this.idcache).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this.idcache.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<int, IDirectoryObject> item)
        {
            // Removing by id drops the name stored for that id, keeping both maps in step.
            return this.Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<int, IDirectoryObject>> GetEnumerator()
        {
            return this.idcache.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.idcache.GetEnumerator();
        }
    }
}
