/*
 * Serializable row that maps a character's form key to a model id.
 */
using System;

[Serializable]
public class PetFormRow
{
    public string id;
    public string characterId;
    public string formKey;
    public string modelId;
    public bool enabled;
}
