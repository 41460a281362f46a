/*
 * Collects the local player's skills as pairs of skill type number and level, then wraps them in
 * HostSkills with the margin taken from the supplied delegate. The delegate is read on every call,
 * so configuration changes apply at once. Without a local player the skill list is empty, but the
 * margin is still read.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Lee las habilidades del jugador local, con el margen configurado.
    /// </summary>
    internal sealed class ValheimHostSkillSource : IHostSkillSource
    {
        private readonly Func<int> _margin;

        public ValheimHostSkillSource(Func<int> margin)
        {
            _margin = margin ?? throw new ArgumentNullException(nameof(margin));
        }

        public HostSkills Read()
        {
            var skills = new List<KeyValuePair<int, float>>();
            var set = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (set != null)
            {
                foreach (var skill in set.GetSkillList())
                {
                    // Entries without skill info are skipped because their skill type cannot be
                    // read.
                    if (skill?.m_info == null) continue;
                    skills.Add(new KeyValuePair<int, float>((int)skill.m_info.m_skill, skill.m_level));
                }
            }
            return new HostSkills(skills, _margin());
        }
    }
}
