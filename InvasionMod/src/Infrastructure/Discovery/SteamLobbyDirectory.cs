using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Infrastructure.Config;
using Steamworks;

namespace InvasionMod.Infrastructure.Discovery
{
    /// <summary>
    /// Adaptador de <see cref="ILobbyDirectory"/> sobre Steam.
    ///
    /// Persiste el <c>CallResult&lt;LobbyMatchList_t&gt;</c> en un campo para que el GC no lo libere antes
    /// de que Steam responda. No gestiona <c>SteamAPI.RunCallbacks</c>: de eso se encarga el juego.
    /// </summary>
    internal sealed class SteamLobbyDirectory : ILobbyDirectory
    {
        private readonly IModLogger _log;
        private readonly Action<Exception> _onCallbackFailed;
        private readonly Func<SearchRegion> _region;

        private CallResult<LobbyMatchList_t> _callResult;
        private Action<LobbyListResult> _onReceived;
        private int _max;
        private int _searchCount;

        public SteamLobbyDirectory(IModLogger log, Action<Exception> onCallbackFailed, Func<SearchRegion> region)
        {
            _log = log ?? throw new ArgumentNullException("log");
            _onCallbackFailed = onCallbackFailed;
            _region = region ?? throw new ArgumentNullException("region");
        }

        public void RequestList(int max, Action<LobbyListResult> onReceived)
        {
            // Only one request is tracked. A new call overwrites the callback and the cap, so a
            // result still pending from an earlier request reaches the newest callback with the
            // newest cap.
            _onReceived = onReceived;
            _max = max;

            // Created once and reused for every search; Set binds each new API call to it.
            if (_callResult == null)
            {
                _callResult = CallResult<LobbyMatchList_t>.Create(OnLobbyList);
            }

            // Sin el filtro por cadena, la lista devuelve TODOS los lobbies, no solo los de la
            // comunidad: Steam aplica el filtro de clave/valor del lado del servidor cuando se lo pedimos.
            SteamMatchmaking.AddRequestLobbyListStringFilter(
                LobbyKeys.Active,
                "1",
                ELobbyComparison.k_ELobbyComparisonEqual);

            SearchRegion region = _region();
            // Only Nearby narrows the search; every other region value asks worldwide.
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(
                region == SearchRegion.Nearby
                    ? ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault
                    : ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);

            _searchCount += 1;

            SteamAPICall_t call = SteamMatchmaking.RequestLobbyList();
            _callResult.Set(call, null);
            _log.Info("Buscando mundos abiertos... (busqueda " + _searchCount + " de la sesion, region " + region + ")");
        }

        private void OnLobbyList(LobbyMatchList_t data, bool ioError)
        {
            try
            {
                // count is the full match total and is reported as is, while ids is capped at
                // _max. With an I/O error the list stays empty but count is still passed on.
                int count = (int)data.m_nLobbiesMatching;

                var ids = new List<ulong>();
                if (!ioError)
                {
                    // A _max of zero or less returns no ids.
                    for (int i = 0; i < count && i < _max; i += 1)
                    {
                        ids.Add(SteamMatchmaking.GetLobbyByIndex(i).m_SteamID);
                    }
                }

                _onReceived?.Invoke(new LobbyListResult(ioError, count, ids));
            }
            catch (Exception ex)
            {
                // Este callback lo invoca Steam: un fallo no capturado aquí cae sobre el bucle del juego.
                _log.Error("SteamLobbyDirectory: fallo procesando la lista de lobbies: " + ex);
                _onCallbackFailed?.Invoke(ex);
            }
        }

        /// <summary>
        /// The result says whether the request was sent, not whether data is present; check HasData
        /// afterwards.
        /// </summary>
        public bool RequestData(ulong lobby)
        {
            // Steam entrega los datos del lobby por un callback. La primera vez suelen no estar
            // y hay que volver a leerlos.
            return SteamMatchmaking.RequestLobbyData(new CSteamID(lobby));
        }

        public bool HasData(ulong lobby)
        {
            // Zero keys means the data has not arrived yet.
            return SteamMatchmaking.GetLobbyDataCount(new CSteamID(lobby)) > 0;
        }

        public string Read(ulong lobby, string key)
        {
            try
            {
                return SteamMatchmaking.GetLobbyData(new CSteamID(lobby), key) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _log.Warning("No se pudo leer '" + key + "' del lobby " + lobby + ": " + ex.Message);
                return string.Empty;
            }
        }

        public ulong ReadOwner(ulong lobby)
        {
            var cid = new CSteamID(lobby);

            try
            {
                // Se prefiere el servidor de juego del lobby; si no lo hay, se usa el propietario
                // del lobby (GetLobbyOwner).
                if (SteamMatchmaking.GetLobbyGameServer(cid, out uint serverIp, out ushort serverPort, out CSteamID serverId)
                    && serverId.m_SteamID != 0)
                {
                    return serverId.m_SteamID;
                }

                // 0 comes back both when there is no owner and on an exception. Callers must treat
                // 0 as no way to join.
                ulong fallback = SteamMatchmaking.GetLobbyOwner(cid).m_SteamID;
                if (fallback == 0)
                {
                    _log.Warning("El lobby " + lobby + " no tiene servidor de juego ni propietario: no se puede entrar.");
                }
                else
                {
                    _log.Info("El lobby " + lobby + " no devolvio servidor de juego; se uso GetLobbyOwner (" + fallback + ").");
                }

                return fallback;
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
                return SteamFriends.GetFriendPersonaName(new CSteamID(owner)) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _log.Info("No se pudo leer el nombre de " + owner + ": " + ex.Message);
                return string.Empty;
            }
        }
    }
}
