using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RaldeTix.Services.CrashDiagnostics;

// Parses one Windows event log record's XML into a provider/ID/named-field view.
// Data values longer than 2048 characters are skipped; duplicate field names are
// rejected. Field access is GetValueOrDefault("") - event logs carry no uniform
// field schema across producers.
internal sealed record CrashEvent(string Provider, int Id, DateTimeOffset Time,
    long Record, Dictionary<string, string> Data) {
    public string this[string field] => Data.GetValueOrDefault(field, "");

    public static CrashEvent Parse(string xml) {
        XElement doc = XElement.Parse(xml);
        // Elements outside this namespace are not found.
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        XElement system = doc.Element(ns + "System")
            ?? throw new FormatException();

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (XElement d in doc.Element(ns + "EventData")?.Elements(ns + "Data")
            ?? Enumerable.Empty<XElement>()) {
            XAttribute? name = d.Attribute("Name");
            if (name is null) continue;
            // Length is tested before trimming, and an over-long value is dropped before the
            // duplicate check, so a repeated name throws only when both values fit. Names
            // differing only in case count as duplicates.
            if (d.Value.Length <= 2048 && !fields.TryAdd(name.Value, d.Value.Trim()))
                throw new FormatException();
        }

        string provider = (string?)system.Element(ns + "Provider")?.Attribute("Name")
            ?? throw new FormatException();
        int id = (int?)system.Element(ns + "EventID") ?? throw new FormatException();

        // Display event 4101 carries the driver module name in an unnamed first
        // Data element; it is kept only if it looks like a plain module name.
        if (provider == "Display" && id == 4101) {
            XElement? module = doc.Element(ns + "EventData")?.Elements(ns + "Data")
                .FirstOrDefault();
            // Assigning through the indexer overwrites any named "DisplayModule" field instead of
            // throwing. The value is stored untrimmed and is at most 96 characters.
            if (module is not null && module.Attribute("Name") is null
                && Regex.IsMatch(module.Value, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,95}\z"))
                fields["DisplayModule"] = module.Value;
        }

        XAttribute created = system.Element(ns + "TimeCreated")?.Attribute("SystemTime")
            ?? throw new FormatException();
        // A missing EventRecordID yields 0. A SystemTime that does not parse makes the cast throw.
        return new CrashEvent(provider, id, (DateTimeOffset)created,
            (long?)system.Element(ns + "EventRecordID") ?? 0, fields);
    }
}

// One crash case: the event it came from, its code, arguments and report ID.
internal sealed record CrashCase(CrashEvent Event, uint Code, ulong[] Args, Guid ReportId);
