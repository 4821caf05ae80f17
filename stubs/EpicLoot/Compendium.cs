// Stand-in for Epic Loot's compendium: its topics in the game's texts dialog, pages built as
// titled text blocks, and the Legendary Sets page listing each set's pieces and bonuses.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using EpicLoot.LegendarySystem;
using HarmonyLib;

namespace EpicLoot.Compendium
{
    /// <summary>The text of a compendium page: titled blocks of paragraphs.</summary>
    public class MagicPagesTextArea
    {
        private readonly List<KeyValuePair<string, string[]>> _blocks = new List<KeyValuePair<string, string[]>>();

        public void Add(string title, params string[] paragraphs)
        {
            _blocks.Add(new KeyValuePair<string, string[]>(title ?? string.Empty, paragraphs ?? new string[0]));
        }

        /// <summary>Each block's title, then its paragraphs, one a line; blocks apart by a blank line.</summary>
        public string GetText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string[]> block in _blocks)
            {
                if (sb.Length > 0)
                {
                    sb.Append("\n\n");
                }

                sb.Append(block.Key);
                foreach (string paragraph in block.Value)
                {
                    sb.Append("\n");
                    sb.Append(paragraph);
                }
            }

            return EpicLoot.Localize(sb.ToString());
        }
    }

    public partial class MagicPages
    {
        private static readonly FieldInfo TextsField = AccessTools.Field(typeof(TextsDialog), "m_texts");

        public MagicPagesTextArea MagicPagesTextArea = new MagicPagesTextArea();

        /// <summary>The text a topic shows: a magic page is built now, a plain topic shows its text.</summary>
        public static string GetPageText(TextsDialog.TextInfo info)
        {
            if (info == null)
            {
                return string.Empty;
            }

            if (info is MagicTextInfo magicTextInfo)
            {
                MagicPages pages = new MagicPages();
                magicTextInfo.Build(pages);
                return pages.MagicPagesTextArea.GetText();
            }

            return EpicLoot.Localize(info.m_text);
        }

        /// <summary>Puts Epic Loot's topics first in the dialog's list, once.</summary>
        public static void AddTopics(TextsDialog __instance)
        {
            List<TextsDialog.TextInfo> texts = __instance != null && TextsField != null ? TextsField.GetValue(__instance) as List<TextsDialog.TextInfo> : null;
            if (texts == null)
            {
                return;
            }

            foreach (TextsDialog.TextInfo info in texts)
            {
                if (info is SetInfo)
                {
                    return;
                }
            }

            texts.Insert(0, new SetInfo());
        }
    }

    /// <summary>A texts dialog topic whose text Epic Loot builds when it is shown.</summary>
    public partial class MagicTextInfo : TextsDialog.TextInfo
    {
        public readonly bool Enabled;

        public MagicTextInfo(string topic, bool enabled)
            : base(topic, string.Empty)
        {
            Enabled = enabled;
        }

        public virtual void Build(MagicPages instance)
        {
        }
    }

    /// <summary>The Legendary Sets topic: one block per Epic Loot set.</summary>
    public partial class SetInfo : MagicTextInfo
    {
        public SetInfo()
            : base("$mod_epicloot_legendary_sets", true)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Build(MagicPages instance)
        {
            if (instance == null)
            {
                return;
            }

            foreach (KeyValuePair<ItemRarity, LegendarySetInfo> entry in UniqueLegendaryHelper.GetLegendarySets())
            {
                FormatSetInfo(instance, entry.Value, entry.Key);
            }
        }

        /// <summary>Writes one set: its name in the rarity colour, its pieces, then its bonuses by piece count.</summary>
        private static void FormatSetInfo(MagicPages instance, LegendarySetInfo setInfo, ItemRarity rarity)
        {
            if (instance == null || setInfo == null)
            {
                return;
            }

            List<string> paragraphs = new List<string>();
            string rarityColor = EpicLoot.GetRarityColor(rarity);
            paragraphs.Add("<color=" + rarityColor + ">" + EpicLoot.GetRarityDisplayName(rarity) + "</color>");
            if (setInfo.LegendaryIDs != null)
            {
                foreach (string pieceId in setInfo.LegendaryIDs)
                {
                    string name = pieceId;
                    if (UniqueLegendaryHelper.TryGetLegendaryInfo(pieceId, out LegendaryInfo info) && info != null && !string.IsNullOrEmpty(info.Name))
                    {
                        name = info.Name;
                    }

                    paragraphs.Add("  " + name);
                }
            }

            if (setInfo.SetBonuses != null)
            {
                List<SetBonusInfo> bonuses = new List<SetBonusInfo>(setInfo.SetBonuses);
                bonuses.RemoveAll(x => x == null || x.Effect == null);
                bonuses.Sort((a, b) => a.Count.CompareTo(b.Count));
                foreach (SetBonusInfo bonus in bonuses)
                {
                    MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(bonus.Effect.Type);
                    string text = definition != null
                        ? MagicItem.GetEffectText(definition, bonus.Effect.Values != null ? bonus.Effect.Values.MinValue : 1f)
                        : bonus.Effect.Type;
                    paragraphs.Add("<color=" + EpicLoot.GetSetItemColor() + ">(" + bonus.Count + ") ‣ " + text + "</color>");
                }
            }

            instance.MagicPagesTextArea.Add("<color=" + rarityColor + ">" + (string.IsNullOrEmpty(setInfo.Name) ? setInfo.ID : setInfo.Name) + "</color>", paragraphs.ToArray());
        }
    }
}
