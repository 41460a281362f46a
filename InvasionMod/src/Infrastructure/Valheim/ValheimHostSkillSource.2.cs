/*
 * Builds a HostSkills snapshot from the local player's skills. Each skill's type, as an int, is
 * paired with its level and combined with the margin from the constructor delegate.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Reads the local player's own Skills on demand.
    /// </summary>
    internal sealed class ValheimHostSkillSource : IHostSkillSource
    {
        private readonly Func<int> _margin;

        public ValheimHostSkillSource(Func<int> margin)
        {
            _margin = margin ?? throw new ArgumentNullException("margin");
        }

        public HostSkills Read()
        {
            var pairs = new List<KeyValuePair<int, float>>();
            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (skills != null)
            {
                // ToList copies the list before iterating. With no player the pairs stay empty,
                // but a HostSkills is still returned.
                foreach (Skills.Skill skill in skills.GetSkillList().ToList())
                {
                    if (skill?.m_info == null)
                    {
                        continue;
                    }

                    pairs.Add(new KeyValuePair<int, float>((int)skill.m_info.m_skill, skill.m_level));
                }
            }

            // The margin delegate is called on every Read, so a changed value is picked up.
            return new HostSkills(pairs, _margin());
        }
    }
}
