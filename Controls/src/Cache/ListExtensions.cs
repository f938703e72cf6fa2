/*
 * Set-style operations over sequences, each returning a new list in the order of its first input
 * and keeping that input's duplicates. Left, Right and Intersection test membership through a
 * HashSet of the other sequence, so equality follows the type's Equals and GetHashCode.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cache
{
    internal static class ListExtensions
    {
        /// <summary>
        /// Every item of main is kept, then each item of other not yet in the list is added,
        /// searched linearly: main [1,1,2] with other [2,3,3] gives [1,1,2,3].
        /// </summary>
        public static List<T> Union<T>(this IEnumerable<T> main, IEnumerable<T> other)
        {
            List<T> list = new List<T>();

            list.AddRange(main);

            foreach (T item in other)
            {
                if (!list.Contains(item))
                {
                    list.Add(item);
                }
            }

            return list;
        }

        public static List<T> Intersection<T>(this IEnumerable<T> main, IEnumerable<T> other)
        {
            HashSet<T> otherSet = new HashSet<T>(other);
            List<T> intersect = new List<T>();

            foreach (T item in main)
            {
                if (otherSet.Contains(item))
                {
                    intersect.Add(item);
                }
            }

            return intersect;
        }

        public static List<T> Left<T>(this IEnumerable<T> main, IEnumerable<T> other)
        {
            HashSet<T> otherSet = new HashSet<T>(other);
            List<T> left = new List<T>();

            foreach (T item in main)
            {
                if (!otherSet.Contains(item))
                {
                    left.Add(item);
                }
            }

            return left;
        }

        public static List<T> Right<T>(this IEnumerable<T> main, IEnumerable<T> other)
        {
            HashSet<T> mainSet = new HashSet<T>(main);
            List<T> right = new List<T>();

            foreach (T item in other)
            {
                if (!mainSet.Contains(item))
                {
                    right.Add(item);
                }
            }

            return right;
        }

        /// <summary>
        /// Items only in main come first, then items only in other: main [1,2] and other [2,3] give
        /// [1,3].
        /// </summary>
        public static List<T> NotIntersection<T>(this IEnumerable<T> main, IEnumerable<T> other)
        {
            List<T> notIntersect = main.Left(other);
            notIntersect.AddRange(main.Right(other));
            return notIntersect;
        }
    }
}
