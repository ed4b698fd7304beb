/*
 * Provides byte-array counterparts of string operations, suited to text protocol data such as the
 * header block that PartitionBytes splits on by default. The operations cover prefix, suffix and
 * subarray searches, comparison, concatenation, replace, split, removal, slicing and insertion. No
 * method modifies its input arrays; those that produce bytes build a new array with plain nested
 * loops. The marker-based methods get their marker bytes from the StaticByteText cache, so markers
 * are UTF-8 encoded. Searches return -1 for not found, which Remove treats as keeping everything.
 */
namespace NetComm.ByteLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    //将字节处理从TcpFunction里面分离出来
    /// <summary>
    /// 字节数组工具
    /// 2016年度6月1日星期三记
    /// </summary>
    public class ByteHelper
    {
        public static ByteHelper Instance = ST<ByteHelper>.Obj;

        /// <summary>
        /// 确定 ArrayList开头是否与数组匹配
        /// bts1：Byte数组
        /// bts2：Byte子数组
        /// 如果匹配，返回 true； 否则返回 false
        /// </summary>
        public bool IsStartWith(byte[] bts1, byte[] bts2)
        {
            // An empty bts2 matches any bts1, including an empty one.
            bool bresult = true;
            if (bts1.Length < bts2.Length)
            {
                bresult = false;
            }
            else
            {
                for (int i = 0; i < bts2.Length; i++)
                {
                    if (bts1[i] != bts2[i])
                    {
                        bresult = false;
                        break;
                    }
                }
            }

            return bresult;
        }

        #region 查询子数组位置
        /// <summary>
        /// 查询子数组位置
        /// bts1：Byte数组
        /// bts2：Byte子数组
        /// 如果找到了匹配项，则为 Byte 数组中第一个匹配的从零开始的索引；否则，为 -1
        /// </summary>
        /// <param name="bts1"></param>
        /// <param name="bts2"></param>
        /// <returns></returns>
        public int IndexOf(byte[] bts1, byte[] bts2, int startIndex = 0)
        {
            int iReturn = -1;
            // Each start position from startIndex is tried in turn, and the bounds check makes a
            // candidate too close to the end fail instead of reading past it. An empty bts2
            // matches at startIndex when it is inside bts1. Example: IndexOf([1,2,3,2,3],[2,3],2)
            // returns 3.
            for (int i = startIndex; i < bts1.Length; i++)
            {
                bool bAccept = true;
                for (int j = 0; j < bts2.Length; j++)
                {
                    if (i + j >= bts1.Length || bts1[i + j] != bts2[j])
                    {
                        bAccept = false;
                        break;
                    }
                }

                if (bAccept)
                {
                    iReturn = i;
                    break;
                }
            }

            return iReturn;
        }

        /// <summary>
        /// 是否存在指定的子数组
        /// bts1：ArrayList
        /// bts2：Byte子数组
        /// </summary>
        public bool Contains(byte[] bts1, byte[] bts2)
        {
            // Searches from index 0, so an occurrence anywhere counts.
            int iIndex = IndexOf(bts1, bts2);
            if (iIndex >= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region 查询子数组最后的位置
        /// <summary>
        /// 将ArrayList中的某个值最后一次出现的位置
        /// </summary>
        /// <param name="bts1">要查询的ArrayList</param>
        /// <param name="bts2">要寻找的子ArrayList</param>
        /// <returns>子ArrayList最后一次出现的位置</returns>
        public int LastIndexOf(byte[] bts1, byte[] bts2)
        {
            if (bts1.Length < bts2.Length)
            {
                return -1;
            }
            int iResult = -1;
            // Starts at the last position where bts2 still fits, so no bounds check is needed. It
            // walks backward, so the first hit is the last occurrence; an empty bts2 returns
            // bts1.Length.
            for (int i = bts1.Length - bts2.Length; i >= 0; i--)
            {
                bool bAccept = true;
                for (int j = 0; j < bts2.Length; j++)
                {
                    if (bts1[i + j] != bts2[j])
                    {
                        bAccept = false;
                    }
                }

                if (bAccept)
                {
                    iResult = i;
                    break;
                }
            }
            return iResult;
        }
        #endregion

        #region 查询尾部指定数据
        /// <summary>
        /// 确定 ArrayList尾部是否与数组匹配
        /// bts1：Byte数组
        /// bts2：Byte子数组
        /// 如果匹配，返回 true； 否则返回 false
        /// </summary>
        public bool EndsWith(byte[] bts1, byte[] bts2)
        {
            bool bresult = true;
            if (bts1.Length < bts2.Length)
            {
                bresult = false;
            }
            else
            {
                for (int i = 0; i < bts2.Length; i++)
                {
                    // Compares the last bts2.Length bytes of bts1 with bts2, position by position.
                    if (bts1[bts1.Length - bts2.Length + i] != bts2[i])
                    {
                        return false;
                    }
                }
            }

            return bresult;
        }
        #endregion

        #region 比较两个数组是否完全一致
        /// <summary>
        /// 比较两个数组是否完全一致
        /// </summary>
        public bool Compare(byte[] bts1, byte[] bts2)
        {
            // Equal length is checked first, so the loop below compares every byte.
            if (bts1.Length != bts2.Length)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < bts1.Length && i < bts2.Length; i++)
                {
                    if (bts1[i] != bts2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        #endregion

        #region 合并两个ArrayList
        /// <summary>
        /// 合并两个ArrayList，返回合并后的ArrayList
        /// </summary>
        public byte[] Concat(byte[] bts1, byte[] bts2)
        {
            // Example: [1,2] and [3] give [1,2,3]. Either input may be empty but not null.
            byte[] btsNew = new byte[bts1.Length + bts2.Length];
            for (int i = 0; i < bts1.Length; i++)
            {
                btsNew[i] = bts1[i];
            }

            for (int i = 0; i < bts2.Length; i++)
            {
                btsNew[i + bts1.Length] = bts2[i];
            }

            return btsNew;
        }
        #endregion

        #region 合并集合中所有的数组
        /// <summary>
        /// 将集合中所有的数组依次合并
        /// </summary>
        /// <returns></returns>
        public byte[] Join(List<byte[]> bList, byte[] split = null)
        {
            var bRes = new List<byte>();
            bool isFirst = true;

            foreach (var bts in bList)
            {
                // The separator goes only between consecutive arrays, never before the first; a
                // null split joins them back to back. Example: [[1],[2],[3]] with split [0] gives
                // [1,0,2,0,3].
                if (split != null && !isFirst)
                {
                    bRes.AddRange(split);
                }
                isFirst = false;
                foreach (var bt in bts)
                {
                    bRes.Add(bt);
                }
            }

            return bRes.ToArray();
        }
        #endregion

        #region 替换字节中的一部分
        /// <summary>
        /// 替换方法
        /// bts1   ： 指定的字节数组
        /// bts2   ： 要被替换的字节片段
        /// bts3   ： 用于替换的字节片段
        /// return ： byte[]，替换后的数组
        /// </summary>
        public byte[] Replace(byte[] bts1, byte[] bts2, byte[] bts3)
        {
            // 返回值：byte[]
            List<byte> newbts = new List<byte>();

            int loc = 0;

            // Scans left to right without rescanning inserted bytes, so overlapping matches are
            // consumed from the left. Example: replacing [1,1] in [1,1,1] with [9] gives [9,1].
            while (loc < bts1.Length)
            {
                bool find = true;

                for (int i = 0; i < bts2.Length; i++)
                {
                    if (loc + i >= bts1.Length || bts1[loc + i] != bts2[i])
                    {
                        find = false;
                        break;
                    }
                }

                if (find == true) // 找到匹配的项
                {
                    // 替换！
                    if (bts3 != null && bts3.Length > 0)
                    {
                        newbts.AddRange(bts3);
                    }

                    loc += bts2.Length;
                    // With an empty bts2, every position matches without advancing, so execution
                    // falls through to copy the current byte. bts3 is then inserted before each
                    // byte: [1,2] with bts3 [0] gives [0,1,0,2].
                    if (bts2.Length > 0)
                    {
                        continue;
                    }
                }

                if (loc < bts1.Length)
                {
                    newbts.Add(bts1[loc]);
                }

                loc++;
            }

            return newbts.ToArray();
        }
        #endregion

        #region 将ByteFS切成集合
        /// <summary>
        /// 切割方法
        /// bts1     ： 指定的字节数组
        /// bts2     ： 分割的字节数组
        /// count    ： 切割的次数
        /// return   ： List(ByteFS)，切割后的集合
        /// </summary>
        public List<byte[]> Split(byte[] bts1, byte[] bts2, int count = -1)
        {
            List<byte[]> newbts = new List<byte[]>();
            List<byte> bytes = new List<byte>();

            for (int i = 0; i < bts1.Length; i++)
            {
                // Once count - 1 pieces exist, separators are no longer searched, so the last
                // piece keeps the remainder, later separators included; count -1 means no limit.
                // Example: a,b,c split on a comma with count 2 gives a and b,c.
                if (count == -1 || newbts.Count < count - 1)
                {
                    bool find = true;

                    for (int j = 0; j < bts2.Length; j++)
                    {
                        if (i + j >= bts1.Length || bts1[i + j] != bts2[j])
                        {
                            find = false;
                            break;
                        }
                    }

                    if (find == true)
                    {
                        newbts.Add(bytes.ToArray());
                        bytes = new List<byte>();
                        // Skips the rest of the separator; the loop's own increment skips its
                        // first byte.
                        i += bts2.Length - 1;
                    }
                    else
                    {
                        bytes.Add(bts1[i]);
                    }
                }
                else
                {
                    bytes.Add(bts1[i]);
                }
            }

            // The final piece is always appended, so a trailing separator yields an empty last
            // piece and an empty input yields one empty piece.
            if (bytes.Count >= 0)
            {
                newbts.Add(bytes.ToArray());
            }

            return newbts;
        }
        #endregion

        #region 移除尾部
        /// <summary>
        /// 移除子数组最后一次出现的位置及其之后的所有字节。
        /// 注意：不保证正确，主要作用是做过渡
        /// </summary>
        /// <param name="bts1"></param>
        /// <param name="bts2"></param>
        /// <returns></returns>
        public byte[] RemoveEnds(byte[] bts1, byte[] bts2)
        {
            // When bts2 is absent, LastIndexOf gives -1, and Remove with index -1 returns an
            // unchanged copy.
            int index = LastIndexOf(bts1, bts2);
            return Remove(bts1, index);
        }

        /// <summary>
        /// 从指定位置开始移除字节。length为-1时移除其后的所有字节。
        /// </summary>
        /// <param name="bts1"></param>
        /// <param name="bts2"></param>
        /// <returns></returns>
        public byte[] Remove(byte[] bts1, int index, int length = -1)
        {
            List<byte> bResult = new List<byte>();

            // Bytes before index are copied. At index the method either stops (length -1) or jumps
            // over length bytes, and everything after is copied. Example: Remove([a,b,c,d,e],1,2)
            // gives [a,d,e]. A length of 0, or an index outside the array, returns a copy of the
            // whole array.
            for (int i = 0; i < bts1.Length; i++)
            {
                if (i < index)
                {
                    bResult.Add(bts1[i]);
                }
                else if (i == index && length != 0)
                {
                    if (length == -1)
                    {
                        break;
                    }
                    else
                    {
                        i += length - 1;
                    }
                }
                else
                {
                    bResult.Add(bts1[i]);
                }
            }
            return bResult.ToArray();
        }

        /// <summary>
        /// 移除开头
        /// </summary>
        /// <returns></returns>
        public byte[] RemoveStart(byte[] bytes, int length)
        {
            var bles = bytes.ToList();
            // List.RemoveRange throws when length is negative or larger than the array.
            bles.RemoveRange(0, length);
            bytes = bles.ToArray();
            return bytes;
        }

        #endregion

        #region 将变长字节分成固定大小的切片
        /// <summary>
        /// 将变长字节分成固定大小的切片
        /// </summary>
        /// <param name="bts1"></param>
        /// <param name="bts2"></param>
        /// <param name="maxSize"></param>
        /// <returns></returns>
        public List<byte[]> PartitionBytes(byte[] bts1, byte[] bts2 = null, int maxSize = 1024)
        {
            if (bts2 == null)
            {
                // The default marker is the blank line that ends a header block, taken from the
                // UTF-8 cache.
                bts2 = StaticByteText.Instance.GetByName("\r\n\r\n");
            }

            List<byte[]> parts = new List<byte[]>();
            List<byte> partBytes = new List<byte>();

            // After the first marker is found, later bytes are cut only by size, so the first part
            // ends exactly at the marker and the rest is chunked.
            bool everFoundBts2 = false;

            for (int i = 0; i < bts1.Length; i++)
            {
                // The current byte is added before matching, so on a match the marker's first byte
                // is already in the part.
                partBytes.Add(bts1[i]);
                bool find = true;

                //只匹配第一次出现的结尾符（请求头结尾）
                if (!everFoundBts2)
                {
                    for (int j = 0; j < bts2.Length; j++)
                    {
                        if (i + j >= bts1.Length || bts1[i + j] != bts2[j])
                        {
                            find = false;
                            break;
                        }
                    }
                }
                else
                {
                    find = false;
                }

                if (find)
                {
                    everFoundBts2 = true;
                }

                // An empty marker matches at the first byte and sets everFoundBts2, which disables
                // marker search; forcing find to false here leaves only size-based cuts.
                if (bts2.Length == 0)
                {
                    find = false;
                }

                //找到匹配项会打包先发走，缓冲区满了也会打包先发送。
                if (find || partBytes.Count >= maxSize)
                {
                    if (find)
                    {
                        for (int j = 1; j < bts2.Length; j++)
                        {
                            partBytes.Add(bts2[j]);
                        }
                        i += bts2.Length - 1;
                    }

                    parts.Add(partBytes.ToArray());
                    partBytes = new List<byte>();
                }
            }

            // The remainder is always appended, so the result ends with an empty part when the
            // input ends exactly at a cut or is empty.
            if (partBytes.Count >= 0)
            {
                parts.Add(partBytes.ToArray());
            }

            return parts;
        }
        #endregion

        #region 移除集尾
        /// <summary>
        /// 移除开始部分和末尾部分
        /// </summary>
        /// <returns></returns>
        public byte[] RemoveStartEnd(byte[] bytes, string removeStart, string removeEnd)
        {
            // Removes from the start marker's first byte up to, but not including, the end marker,
            // which is searched from one byte after the start. Example: markers [ and ] turn a[x]b
            // into a]b. With no end marker, everything from the start marker is removed; with no
            // start marker, the input is returned as is.
            int indexStart = ByteHelper.Instance.IndexOf
                (bytes, StaticByteText.Instance.GetByName(removeStart), 0);

            if (indexStart >= 0)
            {
                int indexEnd = ByteHelper.Instance.IndexOf(
                    bytes, StaticByteText.Instance.GetByName(removeEnd),
                    indexStart + 1);

                if (indexEnd < 0)
                {
                    indexEnd = bytes.Length;
                }

                bytes = RemoveStartEnd(bytes, indexStart, indexEnd);
            }

            return bytes;
        }

        /// <summary>
        /// 移除指定起止部分的字节的数据
        /// 起止的索引位置
        /// </summary>
        /// <param name="bytes"></param>
        public byte[] RemoveStartEnd(byte[] bytes, int indexStart, int indexEnd)
        {
            // Keeps the bytes outside the half-open range from indexStart to indexEnd, so a range
            // beyond the array removes nothing.
            List<byte> bytes1 = new List<byte>();

            for (int i = 0; i < bytes.Length; i++)
            {
                if (i >= indexStart && i < indexEnd)
                {
                }
                else
                {
                    bytes1.Add(bytes[i]);
                }
            }

            bytes = bytes1.ToArray();

            return bytes;
        }

        /// <summary>
        /// GetStartEnd
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="removeStart"></param>
        /// <param name="removeEnd"></param>
        /// <returns></returns>
        public byte[] GetStartEnd(byte[] bytes, string removeStart, string removeEnd)
        {
            // Unlike RemoveStartEnd, the end marker is searched only after the whole start marker.
            // The slice includes the start marker but not the end marker: for a[x]b with markers [
            // and ] it is [x. No start marker gives an empty array, and no end marker gives
            // everything from the start marker on.
            var bResult = new byte[0];
            //段落开始位置。
            int indexStart = ByteHelper.Instance.IndexOf
                (bytes, StaticByteText.Instance.GetByName(removeStart), 0);

            if (indexStart >= 0) //找到了开头
            {
                //断开结束位置,
                int indexEnd = ByteHelper.Instance.IndexOf(bytes, StaticByteText.Instance.GetByName(removeEnd),
                    indexStart + StaticByteText.Instance.GetByName(removeStart).Length);

                if (indexEnd < 0)
                {
                    indexEnd = bytes.Length;
                }

                var bytes1 = new List<byte>();

                for (int i = 0; i < bytes.Length; i++)
                {
                    if (i >= indexStart && i < indexEnd)
                    {
                        bytes1.Add(bytes[i]);
                    }
                    else
                    {
                    }
                }

                //这里不要切割了。因为有扩展名。所以不转字符串了
                bResult = bytes1.ToArray();
            }

            return bResult;
        }

        /// <summary>
        /// 获取指定起止部分的字节的数据
        /// 起始位置与长度
        /// </summary>
        /// <param name="bytes"></param>
        public byte[] GetStartEndByLength(byte[] bytes, int start, int length)
        {
            int indexStart, indexEnd;
            indexStart = start;
            // Example: start 2 and length 3 select indexes 2 to 4.
            indexEnd = start + length;

            return GetStartEndByIndex( bytes,  indexStart,  indexEnd);

        }

        /// <summary>
        /// 获取指定起止部分的字节的数据
        /// 起止的索引位置
        /// </summary>
        /// <param name="bytes"></param>
        public byte[] GetStartEndByIndex(byte[] bytes, int indexStart, int indexEnd)
        {
            var bResult = new byte[0];

            if (indexStart >= 0)
            {
                var bytes1 = new List<byte>();

                // The range is clipped to the array, so an end past it gives a shorter slice, and
                // a negative start gives an empty array.
                for (int i = indexStart; i < bytes.Length && i < indexEnd; i++)
                {
                    if (i >= indexStart && i < indexEnd)
                    {
                        bytes1.Add(bytes[i]);
                    }
                    else
                    {
                    }
                }

                bResult = bytes1.ToArray();
            }

            return bResult;
        }


        #endregion

        #region 在指定索引处插入一个数组。
        /// <summary>
        /// 在指定索引处插入一个数组。
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="index"></param>
        /// <param name="bytesForInsert"></param>
        /// <returns></returns>
        public byte[] Insert(byte[] bytes, int index, byte[] bytesForInsert)
        {
            var list = bytes.ToList();
            // index may range from 0 to bytes.Length; List.InsertRange throws outside that range
            // or when the insert array is null.
            list.InsertRange(index, bytesForInsert);

            return list.ToArray();
        }
        #endregion

    }
}
