using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Lazy. Items that are not a T, nulls among them, are skipped without reaching the
        /// predicate.
        /// </summary>
        public static IEnumerable<T> Where<T>(this IEnumerable source, Predicate<T> predicate)
        {
            foreach (object item in source)
            {
                if (item is T value && predicate(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Returns the first item that is a T, skipping the rest. A null item never counts.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable source)
        {
            foreach (object item in source)
            {
                if (item is T value)
                {
                    return value;
                }
            }

            return default;
        }

        /// <summary>
        /// An empty source gives default(T).
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> source)
        {
            foreach (T item in source)
            {
                return item;
            }

            return default;
        }

        public static IEnumerable<T> Concat<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            foreach (T item in first)
            {
                yield return item;
            }

            foreach (T item in second)
            {
                yield return item;
            }
        }

        /// <summary>
        /// start may range from 0 to Length; start equal to Length gives an empty array.
        /// </summary>
        public static T[] Slice<T>(this T[] source, int start) => source.Slice(start, source.Length - start);

        public static T[] Slice<T>(this T[] source, int start, int length)
        {
            T[] slice = new T[length];
            Array.Copy(source, start, slice, 0, length);
            return slice;
        }
    }
}
