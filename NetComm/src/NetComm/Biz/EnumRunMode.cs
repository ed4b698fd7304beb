/*
 * Numbers each role the program can run as, from one to six.
 */
namespace NetComm.Biz
{

public enum EnumRunMode:int {
    HuaShengKe = 1,
	CarDev = 2,
	AndroidGps = 3,
	AndroidUser = 4,
	ServerCenter = 5,
	DataCenter = 6
}
}
