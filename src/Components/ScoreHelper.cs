using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Undrium.Components;

/// <summary>
/// Helper class for managing scores for each level
/// </summary>
public static class ScoreHelper
{
    /// <summary>
    /// Scores for the levels the played has completed
    /// </summary>
    private static Dictionary<string, int> _scores;

    /// <summary>
    /// Initialise this Score helper.
    /// </summary>
    public static void Initialise()
    {
        LoadScores();
    }

    /// <summary>
    /// Get the score associated with the map.  Returns 0 if no score is found
    /// </summary>
    /// <param name="map">Name of map to get score for</param>
    /// <returns>Score for map - 0 mean no score</returns>
    public static int GetScore(string map)
    {
        int score = 0;

        if (_scores.ContainsKey(map))
        {
            score = _scores[map];
        }

        return score;
    }

    /// <summary>
    /// Get the score formatted
    /// </summary>
    /// <param name="map">Name of map to get score for</param>
    /// <returns>string report of score</returns>
    public static string GetScoreString(string map)
    {
        string result = "Not Completed";
        int score = ScoreHelper.GetScore(map);

        // A score of 0 or below counts as not completed, because GetScore returns 0 for unknown
        // maps.
        if (score > 0)
        {
            int hours, mins;

            // The score is a count of seconds. For example, 3725 gives 1 hour, (3725 - 3600) / 60
            // = 2 minutes and 5 seconds, shown as "01:02:05".
            hours = score / 3600;
            mins = (score - (hours * 3600)) / 60;
            score = score - (hours * 3600) - (mins * 60);

            result = string.Format("{0}:{1}:{2}", hours.ToString("00"), mins.ToString("00"), score.ToString("00"));
        }

        return result;
    }

    /// <summary>
    /// Set the score for a map.
    /// </summary>
    /// <param name="map">name of map to set score for</param>
    /// <param name="score">the score</param>
    public static void SetScore(string map, int score)
    {
        // The new value replaces any stored one whether or not it is lower.
        if (_scores.ContainsKey(map))
        {
            _scores[map] = score;
        }
        else
        {
            _scores.Add(map, score);
        }

        SaveScores();
    }

    /// <summary>
    /// Stored in memory the scores that have been loaded from file
    /// </summary>
    private static void LoadScores()
    {
        _scores = new Dictionary<string, int>();

        string filename = GetScoresFilename();

        if (File.Exists(filename))
        {
            try
            {
                string text = File.ReadAllText(filename);

                // The file holds Base64 of ASCII text, so a key outside ASCII does not survive a
                // save and reload unchanged.
                byte[] bytes = Convert.FromBase64String(text);
                string str = Encoding.ASCII.GetString(bytes);

                // Pairs are written as "name||value||", so the split always leaves one empty entry
                // at the end. For example, "a||90||b||30||" gives five entries.
                string[] strings = str.Split("||");

                // Stopping at Length - 2 skips the trailing empty entry and never reads past the
                // last pair. With five entries, i takes the values 0 and 2.
                for (int i = 0; i < strings.Length - 2; i += 2)
                {
                    // Add throws on a repeated map name or a non-numeric value, and the catch then
                    // keeps whatever pairs were read before that point.
                    _scores.Add(strings[i], int.Parse(strings[i + 1]));
                }
            }
            catch (Exception ex)
            {
                // A damaged file is reported but not rethrown, so the game starts with only the
                // scores that loaded.
                Program.ReportError(ex.Message, ex.ToString());
            }
        }
    }

    /// <summary>
    /// Save the scores to file
    /// </summary>
    private static void SaveScores()
    {
        StringBuilder sb = new StringBuilder();

        try
        {
            foreach (KeyValuePair<string, int> item in _scores)
            {
                // Each pair ends with its own "||", which is the layout that LoadScores expects.
                sb.Append($"{item.Key}||{item.Value}||");
            }

            var text = Convert.ToBase64String(Encoding.ASCII.GetBytes(sb.ToString()));

            // The whole dictionary is rewritten on every save, so the file always mirrors what is
            // in memory.
            File.WriteAllText(GetScoresFilename(), text);
        }
        catch (Exception ex)
        {
            Program.ReportError(ex.Message, ex.ToString());
        }
    }

    /// <summary>
    /// Work out where we are to save the Scores.bin file
    /// </summary>
    private static string GetScoresFilename()
    {
        return Path.Combine(FileHelper.GetLogFolder(), "Scores.bin");
    }
}
