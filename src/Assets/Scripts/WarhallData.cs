/*
 * Holds the launcher config that JsonUtility parses from the remote JSON. Its field names must
 * match the JSON keys.
 */
using UnityEngine;

public class WarhallData
{
    public string Game;
    public string ConditionalPathing;
    public string Image;
    public string Video;
    public string MediaUrl;
    public string Server;
    public string VersionHashesFile;
    public string VersionHashesPath;
    public string VersionLauncherFile;
    public string VersionWarhallFile;
}
