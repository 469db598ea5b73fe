using UnityEngine;

/// <summary>
/// A loading animation, shown while there is no progress to show.
/// </summary>
public class SC_AnimatedLoadBar : MonoBehaviour
{
}
