using System.Linq;
using InvasionMod.Example;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Steps of the pact, looks, telemetry and robustness tests.</summary>
    internal static partial class Steps
    {
        /// <summary>The log's lines from line <paramref name="from"/> on, as one text.</summary>
        public static string LogSince(int from) => string.Join("\n", Jotunn.Logger.Lines.Skip(from));

        /// <summary>The texts of the live, shown UI, in creation order.</summary>
        public static string[] ShownTexts() =>
            EngineLoop.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Text>())
                .Where(t => t != null).Select(t => t.text).ToArray();

        /// <summary>Clicks the <paramref name="nth"/> shown button labelled <paramref name="label"/>, then runs a frame.</summary>
        public static void Click(string label, int nth = 0)
        {
            EngineLoop.Objects.Where(o => o.activeInHierarchy && o.GetComponent<Button>() != null)
                .Where(o => o.GetComponentInChildren<Text>()?.text == label)
                .ElementAt(nth).GetComponent<Button>().onClick.Invoke();
            Start.Frames(1);
        }

        /// <summary>Walks the local player to the start stones and presses the use key.</summary>
        public static void UseStones()
        {
            ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 stones);
            Player.m_localPlayer.transform.position = stones;
            Start.Frames(1);
            EngineLoop.Press(KeyCode.E);
            Start.Frames(1);
        }
    }
}
