// Stand-in for the game's EnvMan, EnvSetup, BiomeEnvSetup and EnvEntry: the weather. The stand-in
// world has a clear sky and, for the Mistlands, a misty rain; each frame the current setup is set
// through SetEnv, and the day and night follow ZNet's clock.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Update hands SetEnv the Clear setup every frame, and SetEnv only records it, so m_currentEnv
/// stays Clear unless other code calls SetEnv. The Mistlands setup is reached only through GetEnv
/// or GetBiomeEnvSetup. The clock divides ZNet's seconds by an 1800-second day: at 2000 s GetDay is
/// 1, and the fraction 200/1800 ≈ 0.11 makes IsNight true.
/// </summary>
public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_isWet;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_psystemsOutsideOnly;
    public float m_rainCloudAlpha;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorNight = Color.black;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunMorning = Color.white;
    public Color m_fogColorSunEvening = Color.white;
    public Color m_fogColorSunNight = Color.black;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();

    public override string ToString() => m_name + " (fog " + m_fogColorDay + ")";
}

public class EnvEntry
{
    public string m_environment = string.Empty;
    public EnvSetup m_env;
    public float m_weight = 1f;
}

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan : MonoBehaviour
{
    private const float DayLength = 1800f;

    public static EnvMan instance;

    public MeshRenderer m_clouds;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    /// <summary>The setup the sky shows now, as SetEnv last set it.</summary>
    public EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
        var gray = new Color(0.5f, 0.5f, 0.55f, 1f);
        m_environments.Add(new EnvSetup { m_name = "Clear" });
        m_environments.Add(new EnvSetup
        {
            m_name = "Mistlands_rain", m_isWet = true, m_rainCloudAlpha = 1f,
            m_fogColorDay = gray, m_fogColorMorning = gray, m_fogColorEvening = gray, m_fogColorSunDay = gray,
            m_fogColorSunMorning = gray, m_fogColorSunEvening = gray,
        });
        m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows, m_environments = { new EnvEntry { m_environment = "Clear" } } });
        m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Mistlands, m_environments = { new EnvEntry { m_environment = "Mistlands_rain" } } });
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        SetEnv(GetEnv("Clear"), Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dt)
    {
        m_currentEnv = env;
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);

    public BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome);

    /// <summary>A new setup between <paramref name="a"/> and <paramref name="b"/>: 0 is a, 1 is b.</summary>
    public EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i)
    {
        EnvSetup mix = a.Clone();
        mix.m_rainCloudAlpha = Mathf.Lerp(a.m_rainCloudAlpha, b.m_rainCloudAlpha, i);
        mix.m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, i);
        mix.m_fogColorMorning = Color.Lerp(a.m_fogColorMorning, b.m_fogColorMorning, i);
        mix.m_fogColorEvening = Color.Lerp(a.m_fogColorEvening, b.m_fogColorEvening, i);
        mix.m_fogColorNight = Color.Lerp(a.m_fogColorNight, b.m_fogColorNight, i);
        mix.m_fogColorSunDay = Color.Lerp(a.m_fogColorSunDay, b.m_fogColorSunDay, i);
        mix.m_fogColorSunMorning = Color.Lerp(a.m_fogColorSunMorning, b.m_fogColorSunMorning, i);
        mix.m_fogColorSunEvening = Color.Lerp(a.m_fogColorSunEvening, b.m_fogColorSunEvening, i);
        mix.m_fogColorSunNight = Color.Lerp(a.m_fogColorSunNight, b.m_fogColorSunNight, i);
        return mix;
    }

    public int GetDay() => ZNet.instance != null ? (int)(ZNet.instance.GetTimeSeconds() / DayLength) : 0;

    public static bool IsNight()
    {
        if (instance == null || ZNet.instance == null) return false;
        double fraction = ZNet.instance.GetTimeSeconds() % DayLength / DayLength;
        return fraction < 0.25 || fraction > 0.75;
    }
}
