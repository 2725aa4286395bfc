/*
 * Serializable character row with a display name, a default form key and an enabled flag.
 */
using System;

[Serializable]
public class PetCharacterRow
{
    public string id;
    public string displayName;
    public string defaultFormKey;
    public bool enabled;
}
