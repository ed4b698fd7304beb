/*
 * log is an empty subclass of Loger with no members of its own.
 */
using System.Runtime.CompilerServices;
namespace System
{
    public class log : Loger 
    {
    }
}
