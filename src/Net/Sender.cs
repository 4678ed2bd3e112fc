using UnityEngine;

namespace Hoard.Net
{
    /// <summary>
    /// Who a server request is coming from.  The player identity is the character ZDO's player ID -
    /// not the name in the request body.  Connection identity and character identity are separate fields.
    /// </summary>
    internal readonly struct Sender
    {
        public readonly long Uid;        // ZNetPeer.m_uid - the delivery connection; the host's own client is the session ID
        public readonly long PlayerId;   // ZDOVars.s_playerID of the character; never 0 here (an identity-less sender is refused)
        public readonly string Name;     // display only, not identity
        public readonly Vector3 Pos;     // the character's position at message time

        public Sender(long uid, long playerId, string name, Vector3 pos)
        {
            // A null name becomes "", so ToString and display never see null.
            Uid = uid; PlayerId = playerId; Name = name ?? ""; Pos = pos;
        }

        /// <summary>
        /// Gives "name (player ID, peer uid)" for log lines.
        /// </summary>
        public override string ToString() => $"{Name} ({PlayerId}, peer {Uid})";
    }
}
