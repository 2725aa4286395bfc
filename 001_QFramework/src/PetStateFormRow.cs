/*
 * Serializable row that picks a character's form key for a given state mode.
 */
using System;

[Serializable]
public class PetStateFormRow
{
    public string id;
    public string characterId;
    public string stateMode;
    public string formKey;
    public bool enabled;
}
