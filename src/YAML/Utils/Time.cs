/*
 * Converts between a time of day as text and a fraction of a day. ParseTimeString accepts a plain
 * number or H:MM and returns 0 otherwise; FormatTimeString turns a fraction back into zero-padded
 * HH:MM.
 */
using System;
using System.Globalization;

namespace WildHorses.YAML.Utils;

public static class Time
{
    public static float ParseTimeString(string timeString)
    {
        if (string.IsNullOrEmpty(timeString)) return 0f;
        
        if (float.TryParse(timeString, NumberStyles.Float, CultureInfo.InvariantCulture, out float directValue))
        {
            // A plain number is returned unchecked, so "1.5" gives 1.5.
            return directValue;
        }
        
        if (timeString.Contains(":"))
        {
            string[] parts = timeString.Split(':');
            if (parts.Length == 2 && 
                int.TryParse(parts[0], out int hours) && 
                int.TryParse(parts[1], out int minutes))
            {
                if (hours >= 0 && hours < 24 && minutes >= 0 && minutes < 60)
                {
                    // For example, "06:30" gives (6 + 0.5) / 24 ≈ 0.271.
                    return (hours + minutes / 60f) / 24f;
                }
            }
        }
        
        return 0f;
    }

    public static string FormatTimeString(float fraction)
    {
        // For example, 0.25 gives 360 minutes, which is "06:00"; a fraction of 1 gives "24:00".
        int totalMinutes = (int)(fraction * 24f * 60f);
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;
        return $"{hours:D2}:{minutes:D2}";
    }
}
