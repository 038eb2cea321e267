/*
 * Shows an emote string in the bubble's text.
 */
using UnityEngine;
using UnityEngine.UI;

//表情气泡
public class QipaoWnd : MonoBehaviour
{
    public Text emoTxt;

    public void SetEmo(string emo)
    {
        emoTxt.text = emo;
    }
}
