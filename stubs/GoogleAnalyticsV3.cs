// Stand-in for the Google Analytics plugin, a service that can't be had here: each hit is written to the log.
using UnityEngine;

public class GoogleAnalyticsV3 : MonoBehaviour {
    public void LogEvent(EventHitBuilder builder) {
        Debug.Log(string.Format("GA event: {0} / {1} / {2} / {3}", builder.category, builder.action, builder.label, builder.value));
    }

    public void LogTiming(string timingCategory, long timingInterval, string timingName, string timingLabel) {
        Debug.Log(string.Format("GA timing: {0} / {1} ms / {2} / {3}", timingCategory, timingInterval, timingName, timingLabel));
    }
}

public class EventHitBuilder {
    internal string category;
    internal string action;
    internal string label;
    internal long value;

    public EventHitBuilder SetEventCategory(string eventCategory) {
        category = eventCategory;
        return this;
    }

    public EventHitBuilder SetEventAction(string eventAction) {
        action = eventAction;
        return this;
    }

    public EventHitBuilder SetEventLabel(string eventLabel) {
        label = eventLabel;
        return this;
    }

    public EventHitBuilder SetEventValue(long eventValue) {
        value = eventValue;
        return this;
    }
}
