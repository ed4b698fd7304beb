/*
 * Declares HackerAnalyser in NetComm.Cache as a public class with no members.
 */
namespace NetComm.Cache
{
    public class HackerAnalyser
    {
    }
}
