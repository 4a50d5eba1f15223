/*
 * Holds per-platform content and feature settings: content version, minimum client, CDN and update
 * paths, and switches for IAP, rating, difficulty, enlist, transfer, PvP and promotions.
 */
using System.Collections.Generic;

public class VersionData
{
    public string Platform;
    public int ContentVersion;
    public string MinClientVersion;
    public int ForceFullInstallUnderVersion;     // under de là thì phải install lại    
    public string ContentCDNRoot;
    public string UpdatePath;
    public string RatingPath;
    public bool IAPEnabled;
    public bool RatingEnabled;
    /// <summary>
    /// Only this flag defaults to on.
    /// </summary>
    public bool DifficultyLevelsEnabled = true;
    public bool EnlistEnabled;
    public bool DeviceTransferEnabled;
    public bool PvPEnabled;
    public List<PromotionActivation> Promos;

}
