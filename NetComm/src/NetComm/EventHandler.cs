/*
 * Declares an empty EventHandler class with no members.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;


using System.CodeDom.Compiler;
using System.Net.Sockets;

namespace NetComm
{
    public class EventHandler
    {

    }
}
