/*
 * Shows a linked Slider's value times 100 as a whole percentage in this object's Text each frame,
 * so 0.42 reads "42%".
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class SliderValueToText : MonoBehaviour
{
    Text _text;
    public Slider _slider;

	void Start () {
        _text = GetComponent<Text>();
	}
	
	void Update ()
    {
        float val = _slider.value * 100;
        _text.text = val.ToString("0") + "%";
	}
}
