/*
 * Holds a from/to version pair together with sync points and a flag for existing state, all set
 * once by a constructor and read back through properties.
 */
using System;
using System.Collections.Generic;
using Plugin.ScriptEngine.Synchronisation;

/// <summary>
/// Klass som används för att initiera uppdatering och databasskick av uppdateringsnummeer och sync-information.
/// </summary>
class VersionRange
{
    private Version m_From;
    private Version m_To;
    private List<SyncPoint> m_SyncPoints;
    private bool m_IsExisting;

    public VersionRange(Version from, Version to, List<SyncPoint> syncPoints, bool isExisting)
    {
        m_From = from;
        m_To = to;
        // A null list becomes an empty one, so SyncPoints is never null.
        m_SyncPoints = syncPoints == null ? new List<SyncPoint>() : syncPoints;
        m_IsExisting = isExisting;
    }

    /// <summary>
    /// Shorthand with no sync points and isExisting set to true.
    /// </summary>
    public VersionRange(Version from, Version to)
        : this(from, to, null, true)
    {
    }

    public Version From
    {
        get { return m_From; }
    }

    public Version To { get { return m_To; } }
    public List<SyncPoint> SyncPoints { get { return m_SyncPoints; } }
    public bool IsExisting { get { return m_IsExisting; } }
}
