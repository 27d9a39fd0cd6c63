/*
 * Value type holding per-connection settings passed into LogicBase.connect; as a struct it is
 * copied on assignment, so later edits don't reach stored copies.
 */
namespace Garvotia.SGS.Applogic
{
    internal struct ConnectionData
    {
        public string Host { get; set; }

        public string Ports { get; set; }

        public int Id { get; set; }

        public int TargetId { get; set; }

        public string TargetLocationId { get; set; }

        public string Sid { get; set; }

        public int GroupId { get; set; }

        public bool Reconnectable { get; set; }

        public uint SocketInactivityTimeoutMsec { get; set; }
	}
}
