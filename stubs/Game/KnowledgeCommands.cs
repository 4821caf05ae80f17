// Typed commands for what the player knows: the compendium's topics and pages, and the skills with the console's raise and reset cheats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot.Compendium;

namespace StandInGame
{
    internal static class KnowledgeCommands
    {
        private static readonly Regex RichTextTag = new Regex("<[^>]+>", RegexOptions.Compiled);

        [Command("compendium", "[topic]", "lists the compendium's topics, or prints one topic's page")]
        private static void Compendium(GameHost host, string[] args)
        {
            TextsDialog dialog = InventoryGui.instance != null ? InventoryGui.instance.m_textsDialog : null;
            if (dialog == null)
            {
                Console.WriteLine("No texts dialog.");
                return;
            }

            dialog.UpdateTextsList();
            IReadOnlyList<TextsDialog.TextInfo> texts = dialog.GetTexts();
            string topic = string.Join(" ", args);
            if (topic.Length == 0)
            {
                foreach (TextsDialog.TextInfo info in texts)
                {
                    Console.WriteLine(Localization.instance.Localize(info.m_topic));
                }

                return;
            }

            TextsDialog.TextInfo found = texts.FirstOrDefault(info =>
                string.Equals(Localization.instance.Localize(info.m_topic), topic, StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.m_topic, topic, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Console.WriteLine("No compendium topic " + topic + ".");
                return;
            }

            Console.WriteLine(RichTextTag.Replace(MagicPages.GetPageText(found), string.Empty));
        }

        [Command("skills", "", "lists the player's skills with their level, icon and description")]
        private static void SkillList(GameHost host, string[] args)
        {
            Skills skills = host.Player.GetSkills();
            foreach (Skills.Skill skill in skills.GetSkillList())
            {
                Skills.SkillType type = skill.m_info.m_skill;
                float effective = skills.GetSkillFactor(type) * Skills.MaxSkillLevel;
                string level = "level " + Format(skill.m_level);
                if (Math.Abs(effective - skill.m_level) > 0.001f)
                {
                    level = "level " + Format(effective) + " (" + Format(skill.m_level) + " + " + Format(effective - skill.m_level) + " from magic effects)";
                }

                Console.WriteLine(Skills.GetSkillDisplayName(type) + " (" + (int)type + "): " + level + ", icon " + (skill.m_info.m_icon != null ? "yes" : "no"));
                if (!string.IsNullOrEmpty(skill.m_info.m_description))
                {
                    Console.WriteLine("    " + skill.m_info.m_description);
                }
            }
        }

        [Command("raiseskill", "<skill> <value>", "the console's raise cheat: adds to a skill's level (a skill name or all)")]
        private static void RaiseSkill(GameHost host, string[] args)
        {
            host.Player.GetSkills().CheatRaiseSkill(Commands.Arg(args, 0), Commands.ParseFloat(args, 1));
        }

        [Command("resetskill", "<skill>", "the console's reset cheat: sets a skill's level to 0 (a skill name or all)")]
        private static void ResetSkill(GameHost host, string[] args)
        {
            host.Player.GetSkills().CheatResetSkill(Commands.Arg(args, 0));
        }

        private static string Format(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
