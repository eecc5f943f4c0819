/*
 * Represents a timed game event and computes its countdown. The target is either a fixed date or a
 * time of day that repeats every 24 hours. The event also carries the countdown label and speaker
 * button that display it, plus flags for notification.
 */
using System;
using System.Windows.Forms;

namespace Agent
{
    public class GameEvent
    {
        public string Name { get; set; }
        public TimeSpan NextTime { get; set; }
        public DateTime? ExactDateTime { get; set; }
        public bool IsDated => ExactDateTime.HasValue;
        public string Category { get; set; } = "Events";
        public bool NotificationEnabled { get; set; } = true;
        public bool Notified { get; set; }
        public Label CountdownLabel { get; set; }
        public Button SpeakerButton { get; set; }

        public GameEvent(string name, TimeSpan nextTime, DateTime? exactDateTime = null)
        {
            Name = name;
            NextTime = nextTime;
            ExactDateTime = exactDateTime;
        }

        public TimeSpan GetRemaining()
        {
            if (ExactDateTime.HasValue)
            {
                var remaining = ExactDateTime.Value - DateTime.Now;
                // Past dates clamp to zero, which GetCountdownString shows as Passed.
                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }

            var now = DateTime.Now.TimeOfDay;
            var untilNextTime = NextTime - now;
            // A time of day that has already passed today rolls over to tomorrow. At 23:30 with
            // NextTime 02:00, the difference of -21:30 plus 24 hours gives 2:30.
            if (untilNextTime < TimeSpan.Zero)
                untilNextTime += TimeSpan.FromHours(24);
            return untilNextTime;
        }

        public string GetCountdownString()
        {
            var remaining = GetRemaining();
            if (remaining.TotalSeconds <= 0)
                return IsDated ? "Passed" : "00:00:00";

            // Only dated events can reach 24 hours. For example, 26h03m04s prints as 1d 02:03:04.
            if (remaining.TotalHours >= 24)
                return $"{(int)remaining.TotalDays}d {remaining.Hours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";

            return $"{(int)remaining.TotalHours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
        }
    }
}
