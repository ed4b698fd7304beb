/*
 * Defines small serializable DataSet, DataRow, DataColumn and DataTable types inside System.Data.
 * A DataRow keeps values in objList and column names in objColunList, matched by position, and its
 * indexers read from these lists. A lookup past the end of the values, or by a name that has no
 * matching value, returns null instead of throwing. DataTable holds only two public lists, Rows
 * and Columns, with nothing tying a row's names to the table's columns.
 */
using System.Collections.Generic;
using System.Linq;

namespace System.Data
{
    [Serializable]
    public class DataSet
    {

    }

    [Serializable]
    public class DataRow
    {
        public object this[int index] {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                // An index at or past objList.Count gives null; a negative index still reaches the
                // List indexer, which throws.
                if (index< objList.Count)
                    return objList[index];
                else
                    return null;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
            }
        }

        /// <summary>
        /// Finds the first column name equal to index, compared case-sensitively with ==, and
        /// returns the value at that same position. E.g. names ["id","name"] and values [7]: "name"
        /// gives i = 1, which is not below Count 1, so the result is null; an unknown name leaves i
        /// at -1 and also gives null.
        /// </summary>
        public object this[string index] {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                int i = -1;
                for (int j = 0; j < objColunList.Count; j++) {
                    if (objColunList[j] == index) {
                        i = j;
                        break;
                    }
                }

                if (i >= 0 && i < objList.Count)
                    return objList[i];
                else
                    return null;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
            }
        }

        /// <summary>
        /// Values of the row, in the same order as objColunList.
        /// </summary>
        public List<object> objList = new List<object>();

        /// <summary>
        /// Column names used by the string indexer; position j here names the value at position j
        /// in objList.
        /// </summary>
        public List<string> objColunList = new List<string>();
        
    }

    [Serializable]
    public class DataColumn
    {
        public string ColumnName;
        public object this[int index] {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                object obj = null;
                return obj;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
            }
        }

        public object this[string index] {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                object obj = null;
                return obj;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
            }
        }
    }

    [Serializable]
    public class DataTable
    {

        public List<DataRow> Rows = new List<DataRow>();

        public List<DataColumn> Columns = new List<DataColumn>();
    }
}
