/*
 * Rewrites a twelve-line stats text every frame from Elronia2's stored StatsData plus the counts
 * gathered since the current connection began. Each of the four counters is shown as the stored
 * total plus the current-session amount. Next to it is that counter's share of all four, as a
 * percentage.
 */
using TMPro;
using UnityEngine;

public class HelpPanel_StatsTab : MonoBehaviour
{
    public TMP_Text m_text;

    private void Update()
    {
        // The placeholder keeps the connected text's twelve-line layout, including the two blank
        // lines.
        if(!Elronia2.GetInstance().IsConnected())
        {
            m_text.text = "n/a\nn/a\n\nn/a\nn/a\nn/a\nn/a\n\nn/a\nn/a\nn/a\nn/a";
            return;
        }

        // A ref local reads the struct that GetStats refers to without copying it.
        ref Elronia2.StatsData stats = ref Elronia2.GetInstance().GetStats();

        float elapsed = Elronia2.GetInstance().GetElapsedTimeSinceConnecting();
        uint new_lh = Elronia2.GetInstance().GetNumLHSinceConnecting();
        uint new_rh = Elronia2.GetInstance().GetNumRHSinceConnecting();
        uint new_lf = Elronia2.GetInstance().GetNumLFSinceConnecting();
        uint new_rf = Elronia2.GetInstance().GetNumRFSinceConnecting();

        // Adds the stored total, the session's stored part, and what has arrived since connecting.
        uint num_lh = stats.num_lh + stats.curr_num_lh + new_lh;
        uint num_rh = stats.num_rh + stats.curr_num_rh + new_rh;
        uint num_lf = stats.num_lf + stats.curr_num_lf + new_lf;
        uint num_rf = stats.num_rf + stats.curr_num_rf + new_rf;
        uint total_num = num_lh + num_rh + num_lf + num_rf;
        int perc_lh = 0;
        int perc_rh = 0;
        int perc_lf = 0;
        int perc_rf = 0;
        if(total_num != 0)
        {
            perc_lh = Mathf.RoundToInt((float)num_lh / (float)total_num * 100.0f);
            perc_rh = Mathf.RoundToInt((float)num_rh / (float)total_num * 100.0f);
            perc_lf = Mathf.RoundToInt((float)num_lf / (float)total_num * 100.0f);
            // The last share takes the remainder so the four always add up to 100. With counts 1,
            // 1, 0, 1 for lh, rh, lf, rf, the first three round to 33, 33 and 0, leaving 34 for
            // rf.
            perc_rf = 100 - perc_lh - perc_rh - perc_lf;
        }

        // Rows print in the order rh, lh, rf, lf, unlike the order computed above. "n0" adds group
        // separators and no decimals, e.g. 12345 shows as "12,345" under an English culture.
        m_text.text =
            stats.num_sessions.ToString() + "\n" +
            UiHelpers.FormatTime(stats.total_time) + "\n" +
            "\n" +
            UiHelpers.FormatTime(stats.curr_session_duration + elapsed) + "\n" +
            UiHelpers.FormatTime(stats.last_session_duration) + "\n" +
            UiHelpers.FormatTime(stats.total_time / (float)stats.num_sessions) + "\n" +
            UiHelpers.FormatTime(stats.longest_session_duration) + "\n" +
            "\n" +
            stats.num_rh.ToString("n0") + " + " + (stats.curr_num_rh + new_rh).ToString("n0") + "  (" + perc_rh.ToString() + "%)\n" +
            stats.num_lh.ToString("n0") + " + " + (stats.curr_num_lh + new_lh).ToString("n0") + "  (" + perc_lh.ToString() + "%)\n" +
            stats.num_rf.ToString("n0") + " + " + (stats.curr_num_rf + new_rf).ToString("n0") + "  (" + perc_rf.ToString() + "%)\n" +
            stats.num_lf.ToString("n0") + " + " + (stats.curr_num_lf + new_lf).ToString("n0") + "  (" + perc_lf.ToString() + "%)";
    }
}
