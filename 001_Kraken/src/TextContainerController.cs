/*
 * Holds inspector references to one Text component and a list of Images.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TextContainerController : MonoBehaviour {

    public Text textComponent;

    public List<Image> imageComponents;

}
