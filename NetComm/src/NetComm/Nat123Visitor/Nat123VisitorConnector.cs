/*
 * Declares Nat123VisitorConnector as a NatDirectClientUser that adds no members.
 */
using NetComm.PureTcp;

namespace NetComm.Nat123Visitor
{
    public class Nat123VisitorConnector:NatDirectClientUser
    {


    }
}
