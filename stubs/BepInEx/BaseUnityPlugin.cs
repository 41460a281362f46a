// Stand-in for BepInEx's BaseUnityPlugin (the BepInEx mod loader is not to be had here): a
// MonoBehaviour whose Config is the .cfg file named after the GUID of its BepInPlugin attribute,
// under Paths.ConfigPath.
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}
