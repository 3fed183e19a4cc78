/*
 * A plain record holding one version string, read from version JSON.
 */
using UnityEngine;

public class GameData
{
    public string Version;
}
