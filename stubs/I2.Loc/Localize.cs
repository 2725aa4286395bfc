// Stand-in for I2 Localization's Localize component; the program only names the type (a using alias).
using UnityEngine;

namespace I2.Loc
{
    public class Localize : MonoBehaviour
    {
    }
}
