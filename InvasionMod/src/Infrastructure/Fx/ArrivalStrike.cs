/*
 * Spawns a lightning bolt at a world position as a visual effect only, using the prefab that the
 * game's Incinerator component references. Fall wraps ShowBolt so that any exception is logged and
 * never reaches the caller. ShowBolt gets the prefab from BoltPrefab, instantiates it with
 * ZNetView initialisation switched off, and then strips every hit flag, collider and ZNetView from
 * the copy. It also schedules the copy for destruction. The prefab lookup is cached in a static
 * field shared by every call.
 */
using System;
using InvasionMod.Composition;
using UnityEngine;

namespace InvasionMod.Infrastructure.Fx
{
    /// <summary>
    /// El rayo que cae donde aparece un invasor.
    /// </summary>
    internal static class ArrivalStrike
    {
        /// <summary>
        /// Delay handed to Destroy. The copy is removed after this many seconds whether or not its
        /// effect has finished playing.
        /// </summary>
        private const float MaxBoltSeconds = 15f;

        /// <summary>
        /// Filled by the first successful scan of ZNetScene. While it is null, every call scans
        /// again.
        /// </summary>
        private static GameObject _bolt;

        /// <summary>Cae un rayo donde aparecio el invasor.</summary>
        /// <remarks>
        /// <para>El visual es el prefab <c>Incinerator.m_lightingAOEs</c> del juego, instanciado
        /// sin red. Sus AOEs se dejan sin golpear nada, los colliders se apagan y los ZNetView se
        /// quitan, asi que no hace daño a nadie.</para>
        /// <para>La instancia se destruye sola a los <see cref="MaxBoltSeconds"/> segundos.</para>
        /// </remarks>
        public static void Fall(Vector3 position)
        {
            try
            {
                ShowBolt(position);
            }
            catch (Exception e)
            {
                ModServices.Log.Error($"ArrivalStrike: no cayo el rayo: {e}");
            }
        }

        private static void ShowBolt(Vector3 position)
        {
            GameObject bolt = BoltPrefab();
            if (bolt == null)
            {
                ModServices.Log.Warning("Rayo del invasor: el juego no tiene el obliterador, no se ve el rayo.");
                return;
            }

            // The static flag is restored in the finally block, so it stays set only around this
            // one Instantiate call, even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject instance;
            try
            {
                instance = UnityEngine.Object.Instantiate(bolt, position, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            // Passing true includes inactive children, so parts of the effect that switch on later
            // are neutralised too.
            foreach (Aoe aoe in instance.GetComponentsInChildren<Aoe>(true))
            {
                aoe.m_hitCharacters = false;
                aoe.m_hitProps = false;
                aoe.m_hitTerrain = false;
                // A layer mask of zero matches no layer at all.
                aoe.m_rayMask = 0;
                aoe.m_nview = null;
            }

            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (ZNetView child in instance.GetComponentsInChildren<ZNetView>(true))
            {
                // DestroyImmediate removes each network view before this method returns, rather
                // than at the end of the frame.
                UnityEngine.Object.DestroyImmediate(child);
            }

            UnityEngine.Object.Destroy(instance, MaxBoltSeconds);
        }

        private static GameObject BoltPrefab()
        {
            // When the cache is filled, it is returned directly. When there is no ZNetScene yet,
            // null is returned without caching anything, so a later call can retry.
            if (_bolt != null || ZNetScene.instance == null)
            {
                return _bolt;
            }

            // The first prefab that carries an Incinerator wins. Null entries in m_prefabs are
            // skipped.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Incinerator incinerator = prefab != null ? prefab.GetComponent<Incinerator>() : null;
                if (incinerator != null)
                {
                    _bolt = incinerator.m_lightingAOEs;
                    break;
                }
            }

            return _bolt;
        }
    }
}
