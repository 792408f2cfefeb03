/*
 * Extension helpers for non-generic lists and object arrays. They merge two lists without adding
 * repeated items, find an index by equality or by a predicate, join items into a separated string,
 * and drop repeated items. Matching relies on each item's Equals, through IList.Contains or direct
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Talsanix.Web.Core.Util
{
    public static class ListUtil
    {
        /// <summary>
        /// 计算并集
        /// </summary>
        public static IList Concat(IList oldlist, IList clist)
        {
            // A null list returns the other list itself, not a copy; if both are null, the result
            // is null.
            if (oldlist == null)
                return clist;
            if (clist == null)
                return oldlist;
            // The longer list is copied in full, repeats included, and the shorter list's non-null
            // new items are appended; on equal counts clist is the base. Example: oldlist [1,2]
            // and clist [2,3,4] give [2,3,4,1].
            IList c = oldlist.Count > clist.Count ? oldlist : clist;
            IList o = oldlist.Count > clist.Count ? clist : oldlist;
            IList res = new ArrayList(c);

            for (int i = 0, j = o.Count; i < j; i++)
            {
                if (o[i] == null)
                    continue;
                if (res.Contains(o[i]))
                    continue;
                res.Add(o[i]);
            }

            return res;
        }

        public static int IndexOf(this object[] obj, object val)
        {
            int i = 0;
            if (obj == null)
                return -1;
            foreach (var item in obj)
            {
                // val.Equals is called on the searched value, so val must not be null; the first
                // matching index is returned.
                if (val.Equals(item))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }
        public static int IndexOf(this object[] obj, IndexEqual equal)
        {
            int i = 0;
            if (obj == null)
                return -1;
            foreach (var item in obj)
            {
                if (equal(item))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }
        /// <summary>
        /// Predicate for the second IndexOf overload; it returns true for the element being sought.
        /// </summary>
        public delegate Boolean IndexEqual(object eqlo);


        #region string
        public static string SJoin(this IList arry, string tag)
        {
            if (arry == null)
                return "";
            // A one-character tag goes to the char overload, which also flattens nested lists.
            if (tag.Length == 1)
                return SJoin(arry, tag.ToCharArray()[0]);
            StringBuilder sb = new StringBuilder("");
            for (int i = 0; i < arry.Count; i++)
            {
                if (arry[i] == null)
                    continue;
                sb.Append(arry[i].ToString()).Append(tag);
            }
            string res = sb.ToString();
            // Removes the single trailing tag: ["a", null, "b"] joined with "--" gives "a--b".
            if (res.EndsWith(tag))
            {
                res = res.Substring(0, res.Length - tag.Length);
            }
            return res;
        }
        public static string SJoin(this IList list, char tag = ',')
        {
            if (list == null || list.Count == 0)
            {
                return "";
            }
            StringBuilder arr = new StringBuilder("");
            foreach (object obj in list)
            {
                // Nested lists are joined recursively with the same separator.
                if (obj is IList)
                    arr.Append(SJoin(obj as IList, tag)).Append(tag);
                else if (obj != null)
                    arr.Append(obj.ToString()).Append(tag);
            }
            // TrimEnd strips every trailing tag character, including any at the end of the last
            // item's own text.
            return arr.ToString().TrimEnd(tag);
        }

        #endregion

        #region RemoveSame

        public static List<object> RemoveSameObj(this IList arry)
        {
            if (arry == null)
                return null;
            List<object> r = new List<object>();
            foreach (object obj in arry)
            {
                // Keeps the first occurrence of each item in the original order. Each Contains
                // call scans the result so far, so the time grows with the square of the count.
                if (!r.Contains(obj))
                {
                    r.Add(obj);
                }
            }
            // Clears only the local parameter; the caller's list is left unchanged.
            arry = null;
            return r;
        }

        public static ArrayList RemoveSameObj(this ArrayList arry)
        {
            if (arry == null)
                return null;

            ArrayList r = new ArrayList();
            foreach (object obj in arry)
            {
                if (!r.Contains(obj))
                {
                    r.Add(obj);
                }
            }
            arry = null;
            return r;
        }

        #endregion RemoveSame
    }
}
