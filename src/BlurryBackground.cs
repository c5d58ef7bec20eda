using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A panel's backdrop: shows the blurred background of the loaded kit (SpriteKit.GetBlurryBackground)
/// on this object's RawImage. Refresh is called again after a kit change.
/// </summary>
[RequireComponent(typeof(RawImage))]
public class BlurryBackground : MonoBehaviour
{
    void Start()
    {
        Refresh();
    }

    public void Refresh()
    {
        GetComponent<RawImage>().texture = SpriteKit.GetBlurryBackground();
    }
}
