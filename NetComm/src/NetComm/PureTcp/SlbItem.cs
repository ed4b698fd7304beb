/*
 * A plain record of an id, order and weight numbers and two flags, with no behavior.
 */
namespace NetComm.PureTcp
{
    public class SlbItem
    {
        public int natId;
        public int orderNum;
        public int orderWeight;
        public bool isOffLine;
        public int currentWeightCount;
        public bool isHasNoConfig = false;
    }
}
