/*
 * Turns a network peer into its player ID from its character ZDO. It returns 0 unless the peer is
 * ready, owns that ZDO and the ZDO's prefab hash matches the player prefab.
 */
using UnityEngine;

namespace Rallevik.Networking
{
    internal static class PeerIdentity
    {
        internal static long Resolve(ZNetPeer peer, Game game, ZDOMan zdos)
        {
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone() || !game || !game.m_playerPrefab || zdos == null) return 0;
            var character = zdos.GetZDO(peer.m_characterID);
            return character != null && character.GetOwner() == peer.m_uid &&
                character.GetPrefab() == game.m_playerPrefab.name.GetStableHashCode() ?
                character.GetLong(ZDOVars.s_playerID, 0L) : 0;
        }
    }
}
