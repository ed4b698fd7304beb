/*
 * Declares DataRebuilder, whose only member is the static Instance field.
 */
using System;

namespace UitilityFrameX.Jp
{
    public class DataRebuilder
    {
        public static DataRebuilder Instance = ST<DataRebuilder>.Obj;
    }
}
