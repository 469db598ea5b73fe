/*
 * Stores a SenseCom version string and branch name. JsonUtility serializes them through the
 * private fields, and ParseJSONString reads them back, returning null after logging if parsing
 * throws.
 */
using System;
using UnityEngine;

[Serializable]
public class SenseComVersionInfo {
    #region Serialized Fields
    [SerializeField] private string senseComVersion;
    [SerializeField] private string branchName;
    #endregion

    #region Properties
    public string SenseComVersion {
        get => senseComVersion;
        set => senseComVersion = value;
    }
    public string BranchName {
        get => branchName;
        set => branchName = value;
    }
    #endregion

    #region Constructors
    public SenseComVersionInfo() {
        // Starting with empty strings means a default-constructed instance never carries null
        // fields.
        SenseComVersion = "";
        BranchName = "";
    }
    public SenseComVersionInfo(string _scVersion, string _branchName) {
        SenseComVersion = _scVersion;
        BranchName = _branchName;
    }
    #endregion

    public string ToJSONString(bool prettyPrint = false) {
        return JsonUtility.ToJson(this, prettyPrint);
    }

    public static SenseComVersionInfo ParseJSONString(string JSON) {
        try {
            // JsonUtility matches the private field names, e.g.
            // {"senseComVersion":"1.2","branchName":"main"}.
            return JsonUtility.FromJson<SenseComVersionInfo>(JSON);
        } catch (Exception ex) {
            Debug.LogError("Error parsing SC_FirmwareOrder_Device from " + JSON);
            Debug.LogError(ex.Message);
        }
        return null;
    }
}
