/*
 * Serializable table row that puts a weighted, switchable action into an action set.
 */
using System;

[Serializable]
public class PetActionItemRow
{
    public string id;
    public string setId;
    public string actionId;
    public int weight;
    public bool enabled;
}
