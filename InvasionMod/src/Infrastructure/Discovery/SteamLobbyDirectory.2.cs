/*
 * Wraps Steam matchmaking calls. RequestList adds a filter for lobbies whose invasionmod_active
 * value equals "1" and a distance filter chosen by the region callback, then starts an
 * asynchronous lobby list request. OnLobbyList answers that request by collecting up to _max lobby
 * ids and passing a LobbyListResult to the stored callback. The remaining methods read lobby
 * metadata, the owner id and a persona name; they turn Steam exceptions into an empty string or
 * zero and log them. A second RequestList before the first answer replaces the callback and the
 * limit that OnLobbyList will use.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Infrastructure.Config;
using Steamworks;

namespace InvasionMod.Infrastructure.Discovery
{
    /// <summary>
    /// Hablar con Steam, sin decidir nada.
    ///
    /// Dos fallos distintos:
    ///   - La llamada a Steam no volvió (IOFailure / error del callback).
    ///   - La llamada volvió vacía: Steam respondió, pero no había nada.
    /// El resultado dice cuál de los dos es.
    /// </summary>
    internal sealed class SteamLobbyDirectory : ILobbyDirectory
    {
        private readonly IModLogger _log;
        private readonly Action<Exception> _onCallbackFailed;
        private readonly Func<SearchRegion> _region;

        /// <summary>
        /// Created lazily on the first request and reused for every later one.
        /// </summary>
        private CallResult<LobbyMatchList_t>? _callResult;
        private Action<LobbyListResult>? _onReceived;
        private int _max;
        /// <summary>
        /// Only feeds the log line, counting requests made in this session.
        /// </summary>
        private int _searchCount;

        public SteamLobbyDirectory(IModLogger log, Action<Exception> onCallbackFailed, Func<SearchRegion> region)
        {
            _log = log ?? throw new ArgumentNullException("log");
            _onCallbackFailed = onCallbackFailed;
            _region = region ?? throw new ArgumentNullException("region");
        }

        public void RequestList(int max, Action<LobbyListResult> onReceived)
        {
            _onReceived = onReceived;
            _max = max;

            if (_callResult == null)
            {
                _callResult = CallResult<LobbyMatchList_t>.Create(OnLobbyList);
            }

            // Steam applies list filters only to the next RequestLobbyList, so both filters are
            // added again on every request, before the call.
            Steamworks.SteamMatchmaking.AddRequestLobbyListStringFilter("invasionmod_active", "1",
                ELobbyComparison.k_ELobbyComparisonEqual);

            SearchRegion region = _region();
            // Nearby maps to the default distance filter; every other region value maps to
            // worldwide.
            Steamworks.SteamMatchmaking.AddRequestLobbyListDistanceFilter(
                region == SearchRegion.Nearby
                    ? ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault
                    : ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);

            _searchCount++;
            // Binds the returned API call handle to OnLobbyList, which Steam invokes when the
            // answer arrives.
            _callResult.Set(Steamworks.SteamMatchmaking.RequestLobbyList());
            _log.Info("Buscando mundos abiertos... (busqueda " + _searchCount
                + " de la sesion, region " + region + ")");
        }

        private void OnLobbyList(LobbyMatchList_t data, bool ioError)
        {
            try
            {
                // Steam reports the count as unsigned; it is cast to int for the loop bound and
                // the result.
                int matching = (int)data.m_nLobbiesMatching;

                List<ulong> ids = new List<ulong>();
                // On an I/O error the id list stays empty, but the flag and the reported count
                // still reach the caller, so a failed call can be told apart from an empty answer.
                if (!ioError)
                {
                    // GetLobbyByIndex solo devuelve los que encontró, así que
                    // pedimos hasta el techo sin salirnos del nº de lobbies.
                    for (int i = 0; i < matching && i < _max; i++)
                    {
                        ids.Add(Steamworks.SteamMatchmaking.GetLobbyByIndex(i).m_SteamID);
                    }
                }

                // With no callback stored, the result is dropped.
                _onReceived?.Invoke(new LobbyListResult(ioError, matching, ids));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and forwarded to _onCallbackFailed instead of escaping
                // into Steam's callback dispatch.
                _log.Error("SteamLobbyDirectory: fallo procesando la lista de lobbies: " + ex);
                _onCallbackFailed?.Invoke(ex);
            }
        }

        public bool RequestData(ulong lobby)
        {
            // Returns Steam's acceptance of the request; the data itself arrives later, and
            // HasData reports whether it has arrived.
            return Steamworks.SteamMatchmaking.RequestLobbyData(new CSteamID(lobby));
        }

        public bool HasData(ulong lobby)
        {
            return Steamworks.SteamMatchmaking.GetLobbyDataCount(new CSteamID(lobby)) > 0;
        }

        public string Read(ulong lobby, string key)
        {
            try
            {
                // A missing key and a failed read both come back as an empty string.
                return Steamworks.SteamMatchmaking.GetLobbyData(new CSteamID(lobby), key) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _log.Warning("No se pudo leer '" + key + "' del lobby " + lobby + ": " + ex.Message);
                return string.Empty;
            }
        }

        public ulong ReadOwner(ulong lobby)
        {
            CSteamID id = new CSteamID(lobby);

            try
            {
                // The game server id set on the lobby is preferred; the lobby owner is the
                // fallback.
                if (Steamworks.SteamMatchmaking.GetLobbyGameServer(id, out _, out _, out CSteamID gameServer)
                    && gameServer.m_SteamID != 0)
                {
                    return gameServer.m_SteamID;
                }

                ulong owner = Steamworks.SteamMatchmaking.GetLobbyOwner(id).m_SteamID;

                if (owner == 0)
                {
                    _log.Warning("El lobby " + lobby + " no tiene servidor de juego ni propietario: no se puede entrar.");
                }
                else
                {
                    _log.Info("El lobby " + lobby + " no devolvio servidor de juego; se uso GetLobbyOwner (" + owner + ").");
                }

                // Zero means there is no id to join, and callers must treat it as failure;
                // exceptions also return zero.
                return owner;
            }
            catch (Exception ex)
            {
                _log.Warning("No se pudo leer el propietario de " + lobby + ": " + ex.Message);
                return 0;
            }
        }

        public string OwnerName(ulong owner)
        {
            try
            {
                // A null name becomes empty, as does any exception, so callers always receive a
                // string.
                return Steamworks.SteamFriends.GetFriendPersonaName(new CSteamID(owner)) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _log.Info("No se pudo leer el nombre de " + owner + ": " + ex.Message);
                return string.Empty;
            }
        }
    }
}
