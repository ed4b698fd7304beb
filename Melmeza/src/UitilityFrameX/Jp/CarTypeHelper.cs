/*
 * Converts between a list of car-type codes and a 16-character string of 0 and 1, using one fixed
 * order of sixteen codes in both directions, so each method undoes the other for a 16-character
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UitilityFrameX.Jp
{
    /// <summary> 
    /// 车型处理
    /// </summary> 
    public class CarTypeHelper
    {
        public static CarTypeHelper Instance = ST<CarTypeHelper>.Obj;

        /// <summary> 
        /// 将车型列表转换成二进制字符串
        /// </summary> 
        /// <param name="carTypeList"></param> 
        /// <returns></returns> 
        public string GetBinaryCarType(List<string> carTypeList)
        {

            // The code at position i in this list sets flag i; the output string puts the highest
            // position first, so C5 is the first character and A1 the last.
            string carTypeStr = "A1,A2,A3,B1,B2,C1,C2,C3,C4,D,E,F,M,N,T,C5";


            string[] carTypeArr = carTypeStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            string result = ""; char[] resultChar = new char[16];
            for (int i = 0; i < result.Length; i++)
            {
                resultChar[i] = '0';
            }

            for (int i = 0; i < carTypeArr.Length; i++)
            {
                // Matching is exact and case-sensitive, and codes outside the fixed list are
                // ignored.
                resultChar[i]= carTypeList.Contains(carTypeArr[i])?'1':'0';
            }

            foreach (char item in resultChar)
            {
                // Prepending reverses the order; e.g. {A1, C1} sets indices 0 and 5 and gives
                // 0000000000100001.
                result=item+result;
            }
            result = result.Replace("\0", "0");
            return result;
        }

        /// <summary> 
        /// 将二进制转换成车型字符串
        /// </summary> 
        /// <param name="carType"></param> 
        /// <returns></returns> 
        public List<string> GetCarTypeListByBinary( string carType)
        {
            List<string> result = new List<string>();

            string carTypeStrx = "A1,A2,A3,B1,B2,C1,C2,C3,C4,D,E,F,M,N,T,C5";
            string[] carTypeArr = carTypeStrx.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            char[] carTypex = carType.ToCharArray();
            
            // Strings shorter than 16 characters return an empty list.
            if (carTypex.Length >= 16)
            {
                for (int i = 0; i < carTypex.Length; i++)
                {
                    if (carTypex[i] == '1')
                    {
                        // Character i maps to code 15 - i, the inverse of GetBinaryCarType, and
                        // any character other than 1 counts as unset; e.g. 0000000000100001 yields
                        // C1 then A1, since the scan runs from the highest position down.
                        result.Add(carTypeArr[15 - i]);
                    }
                }
            }

            return result;
        }

    }
}
