/*
 * Fills two fixed sets of leaderboard rows: the top scores and the scores around the local player,
 * both fetched through the shared LeaderboardClient. ShowLeaderboard resets every row to a loading
 * placeholder, awaits the top list and then the nearby list, and fills rows through PopulateItem.
 * Any exception swaps to the unavailable view. m_is_loading stops overlapping loads, and each
 * resume checks whether the component was destroyed before touching the UI.
 */
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardPanel : MonoBehaviour
{
    /// <summary>
    /// A struct passed by value, but its fields reference scene components, so PopulateItem changes
    /// the UI even though it gets a copy.
    /// </summary>
    [Serializable]
    public struct ScoreItem
    {
        public Image bg;
        public TMP_Text rank;
        public TMP_Text country;
        public TMP_Text name;
        public TMP_Text score;
        public Image flag;
    }

    public ScoreItem[] m_top_scores = new ScoreItem[5];
    public ScoreItem[] m_nearby_scores = new ScoreItem[5];

    public GameObject m_leaderboard_content;
    public GameObject m_unavailable_content;
    public CountryFlags m_flags;

    /// <summary>
    /// Cleared in finally, so a failed load does not block later calls.
    /// </summary>
    bool m_is_loading = false;

    public async Task ShowLeaderboard(string minigame_id)
    {
        // A second call during a load returns at once without starting another request.
        if (m_is_loading)
            return;

        m_is_loading = true;
        m_unavailable_content.SetActive(false);
        m_leaderboard_content.SetActive(true);

        for (int i = 0; i < m_top_scores.Length; i++)
        {
            var item = m_top_scores[i];
            PopulateItem(i, item, null, false);
            // PopulateItem with a null entry first sets dashes and default colors; the name is
            // then replaced with the placeholder.
            item.name.text = "Loading...";
            item.name.color = new Color32(0x18, 0x2e, 0x55, 0xFF);
        }

        for (int i = 0; i < m_nearby_scores.Length; i++)
        {
            var item = m_nearby_scores[i];
            PopulateItem(i, item, null, false);
            item.name.text = "Loading...";
            item.name.color = new Color32(0x18, 0x2e, 0x55, 0xFF);
        }

        try
        {
            LeaderboardClient client = Elronia2.GetInstance().GetLeaderboard();
            string player_id = Elronia2.GetInstance().GetPlayerId();
            var top = await client.GetLeaderboard(minigame_id, m_top_scores.Length);
            // Unity's == reports a destroyed component as null, so this stops the method if the
            // panel was destroyed while the request was pending.
            if (this == null) return;

            // Rows beyond the returned entries show dashes, and extra entries beyond the row count
            // are ignored.
            for (int i = 0; i < m_top_scores.Length; i++)
            {
                PopulateItem(
                    i,
                    m_top_scores[i],
                    i < top.entries.Length ? top.entries[i] : null,
                    false);
            }

            var nearby = await client.GetAroundPlayer(
                player_id, minigame_id, 2);
            if (this == null) return;

            for (int i = 0; i < m_nearby_scores.Length; i++)
            {
                var entry = i < nearby.entries.Length ? nearby.entries[i] : null;
                // A rank of 0 or less counts as the player not having a rank, so no row is
                // highlighted.
                bool highlight = entry != null &&
                    entry.rank == nearby.playerRank && nearby.playerRank > 0;
                PopulateItem(i, m_nearby_scores[i], entry, highlight);
            }
        }
        catch (Exception)
        {
            // The destroyed check comes first here too, since the failure may arrive after the
            // panel is gone.
            if (this == null) return;
            m_leaderboard_content.SetActive(false);
            m_unavailable_content.SetActive(true);
        }
        finally
        {
            if (this != null)
                m_is_loading = false;
        }
    }

    /// <summary>
    /// A null entry shows dashes and hides the flag; otherwise the flag image shows if CountryFlags
    /// has a sprite for the code, and the country code text shows only when it has none.
    /// </summary>
    private void PopulateItem(
        int idx, ScoreItem item, LeaderboardClient.Entry entry, bool highlight)
    {
        if (entry == null)
        {
            item.rank.text = "-";
            item.name.text = "-";
            item.score.text = "-";
            item.country.text = "-";
            item.flag.enabled = false;
            item.country.enabled = true;
        }
        else
        {
            item.rank.text = entry.rank.ToString();
            item.name.text = entry.nickname;
            // "N0" adds group separators and no decimals for the current culture.
            item.score.text = entry.score.ToString("N0");
            item.country.text = entry.countryCode;
            var sprite = m_flags.GetFlag(entry.countryCode);
            item.flag.sprite = sprite;
            item.flag.enabled = sprite != null;
            item.country.enabled = sprite == null;
        }

        // Highlighted rows get their own background; other rows alternate between two colors by
        // idx parity, so row 0 and row 2 match.
        Color32 bg = highlight ? new Color32(0xFA, 0xF2, 0xE4, 0xFF) :
            (idx % 2 == 0 ? new Color32(0xF8, 0xF9, 0xFE, 0xFF) :
            new Color32(0xDA, 0xE3, 0xF1, 0xFF));
        Color32 fg = highlight ? new Color32(0x18, 0x2E, 0x55, 0xFF) :
            new Color32(0x45, 0x59, 0x7F, 0xFF);

        item.bg.color = bg;
        item.rank.color = fg;
        item.country.color = fg;
        item.name.color = fg;
        item.score.color = fg;
    }
}
