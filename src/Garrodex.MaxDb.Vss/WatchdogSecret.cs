/*
 * A single string value, XML-serialized under a watchdog-secret root element.
 */
using System;
using System.Xml.Serialization;

namespace Garrodex.MaxDb.Vss;

[Serializable]
[XmlRoot("watchdog-secret")]
public class WatchdogSecret
{
    public string? Value { get; set; }
}
