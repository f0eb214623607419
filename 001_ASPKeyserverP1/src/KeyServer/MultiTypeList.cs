/*
 * A list of objects that can be searched by type. Every type lookup goes through IsTypeMatch, so
 * subclasses and interface implementers match as well as the exact type. The single-item lookups
 * return default(T) when no element matches.
 */
using System;
using System.Collections.Generic;

namespace KeyServer
{
    public class MultiTypeList : List<object>
    {
        public MultiTypeList(List<object> original) : base(original)
        {
        }

        public MultiTypeList()
        {
        }

        public MultiTypeList(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Lists each distinct runtime type once, in the order it first appears. A null element
        /// makes GetType throw.
        /// </summary>
        public List<Type> AllTypes()
        {
            List<Type> types = new List<Type>();
            foreach (object item in this)
            {
                if (!types.Contains(item.GetType()))
                {
                    types.Add(item.GetType());
                }
            }
            return types;
        }

        /// <summary>
        /// A null element never matches, so default(T) here always means that no element of type T
        /// was found.
        /// </summary>
        public T FirstOfType<T>()
        {
            int index = IndexOfType(typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        /// <summary>
        /// Searches from startIndex to the end of the list.
        /// </summary>
        public T FirstOfType<T>(int startIndex)
        {
            int index = IndexOfType(startIndex, typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        public T FirstOfType<T>(int startIndex, int count)
        {
            int index = IndexOfType(startIndex, count, typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        public T LastOfType<T>()
        {
            int index = LastIndexOfType(typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        /// <summary>
        /// Searches backward from startIndex toward the start of the list.
        /// </summary>
        public T LastOfType<T>(int startIndex)
        {
            int index = LastIndexOfType(startIndex, typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        public T LastOfType<T>(int startIndex, int count)
        {
            int index = LastIndexOfType(startIndex, count, typeof(T));
            if (index < 0)
                return default(T);
            return (T)this[index];
        }

        /// <summary>
        /// Keeps the list order of the matches, and the cast cannot fail because every match is an
        /// instance of T.
        /// </summary>
        public List<T> AllOfType<T>()
        {
            List<object> matches = FindAll(item => IsTypeMatch(typeof(T), item));
            return matches.ConvertAll<T>(item => (T)item);
        }

        /// <summary>
        /// For example, in [string, int, string] with string, it finds 0, then searches from 1 and
        /// finds 2. Searching from 3, which equals Count, then finds nothing, so the result is [0,
        /// 2].
        /// </summary>
        public List<int> AllIndexesOfType(Type type)
        {
            List<int> indexes = new List<int>();
            int index = 0;
            while (true)
            {
                index = IndexOfType(index, type);
                if (index < 0)
                    break;
                indexes.Add(index);
                index++;
            }
            return indexes;
        }

        public int IndexOfType(Type type)
        {
            return FindIndex(item => IsTypeMatch(type, item));
        }

        public int IndexOfType(int startIndex, Type type)
        {
            return FindIndex(startIndex, item => IsTypeMatch(type, item));
        }

        public int IndexOfType(int startIndex, int count, Type type)
        {
            return FindIndex(startIndex, count, item => IsTypeMatch(type, item));
        }

        public int LastIndexOfType(Type type)
        {
            return FindLastIndex(item => IsTypeMatch(type, item));
        }

        public int LastIndexOfType(int startIndex, Type type)
        {
            return FindLastIndex(startIndex, item => IsTypeMatch(type, item));
        }

        public int LastIndexOfType(int startIndex, int count, Type type)
        {
            return FindLastIndex(startIndex, count, item => IsTypeMatch(type, item));
        }

        /// <summary>
        /// IsInstanceOfType is false for null. typeof(object) therefore matches every element that
        /// is not null.
        /// </summary>
        protected static bool IsTypeMatch(Type search, object toTest)
        {
            return search.IsInstanceOfType(toTest);
        }
    }
}
