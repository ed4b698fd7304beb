namespace UitilityFrameX.Jp
{
    public class DataRebuilder
    {
        public static DataRebuilder Instance = SingleTon<DataRebuilder>.Instance;
    }
}
