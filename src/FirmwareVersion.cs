using System;

public class FirmwareVersion
{
    public string MMI { get; private set; }
    public string LM { get; private set; }
    public string OS { get; private set; }

    public bool UseValidFlag { get; private set; }
    public bool UseSpinMode { get; private set; }
    public bool UseClubState { get; private set; }


    /// <summary>
    /// Flags are true when LM is at or above the given version; CompareVersions returns 1 when
    /// current is lower, so "&lt;= 0" means equal or higher.
    /// </summary>
    public FirmwareVersion(string mmi, string lm)
    {
        this.MMI = mmi;
        this.LM = lm;

        UseValidFlag = (CompareVersions(lm, "1.6.18") <= 0);
        UseSpinMode = false;

        UseClubState = (CompareVersions(lm, "1.8.23") <= 0);
    }

    public void SetOSVersion(string os)
    {
        this.OS = os;

        // Spin mode needs LM at least 1.8.23 and OS at least 1.1.
        UseSpinMode = (CompareVersions(this.LM, "1.8.23") <= 0) && !(CompareVersions(os, "1.1") > 0) ;
    }

    public void Reset()
    {
        MMI = string.Empty;
        LM = string.Empty;
        OS = string.Empty;

        UseValidFlag = false;
        UseSpinMode = false;
        UseClubState = false;
    }

    /// <summary>
    /// Returns 1 if current is older, -1 if newer, 0 if equal; every part counts, e.g. "1.8.5" is
    /// older than "1.8.23". Missing parts count as 0, and a non-numeric part throws from
    /// int.Parse.
    /// </summary>
    public static int CompareVersions(string current, string required)
    {
        string[] _current = current.Split('.');
        string[] _required = required.Split('.');

        for (int i = 0; i < Math.Max(_current.Length, _required.Length); i++)
        {
            int v1 = (i < _current.Length) ? int.Parse(_current[i]) : 0;
            int v2 = (i < _required.Length) ? int.Parse(_required[i]) : 0;

            if (v1 < v2)
            {
                return 1;
            }

            if (v1 > v2)
            {
                return -1;
            }
        }

        return 0;
    }

    public override string ToString()
    {
        return string.Format("FirmwareVersion::MMI {0}, LM {1}, OS {2}, UseValidFlag {3}, UseSpinMode {4}, UseClubState {5}",
            MMI, LM, OS, UseValidFlag, UseSpinMode, UseClubState);
    }
}
