using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class SliderValueToText : MonoBehaviour
{
    private Text _text;
    public Slider _slider;

    // Start is called before the first frame update
    void Start()
    {
        _text = GetComponent<Text>();
    }

    // Update is called once per frame
    void Update()
    {
        // Progress bars hold fractions from 0 to 1, shown here as a whole percent: 0.42 gives
        // "42%".
        var value = _slider.value * 100;
        _text.text = value.ToString("0")+"%";
    }
}
