/*
 * Battle UI: title, elimination and end texts, a name list with one entry per player, and the
 * confirm button. ClickDePassBtn turns the floor chosen in MapSys into a message for the current
 * battle state. The host handles that message at once, while a client sends it to the host.
 */
using UnityEngine;
using UnityEngine.UI;

//战斗界面
public class GameWnd : MonoBehaviour
{
    public Text titleTxt;
    public Text dieTxt;
    public GameObject overPanel;
    public Text overTxt;
    //确定按钮
    public GameObject dePass;
    public GameObject nameItem;
    public Transform nameRoot;

    public void SetTitle(string title)
    {
        titleTxt.text = title;
    }

    public void AddNameUI(Player p)
    {
        GameObject item = Instantiate(nameItem, nameRoot);
        // A positive teamId adds a team label: a player A in team 2 shows as A（队伍2）.
        item.GetComponent<Text>().text = p.teamId > 0 ? p.pName + "（队伍" + p.teamId + "）" : p.pName;
    }

    public void ShowDieTxt(Player p)
    {
        dieTxt.text = p.pName + "被淘汰";
    }

    public void ShowOverPanel(string str)
    {
        overPanel.SetActive(true);
        overTxt.text = str;
    }

    //点击确定：把选中的地板作为当前状态的操作发出
    public void ClickDePassBtn()
    {
        MapSys mapSys = GameRoot.Instance.mapSys;
        string msg;
        // Only the three choosing states send anything; in any other state the click does nothing
        // and the choice is kept.
        switch (GameRoot.Instance.battleSys.battleState)
        {
            case BattleState.ChoicePos:
                msg = "2^PlayerChoicePosED^";
                break;
            case BattleState.WaitMove:
                msg = "3^PlayerMoveED^";
                break;
            case BattleState.WaitDestroy:
                msg = "4^PlayerDestroyED^";
                break;
            default:
                return;
        }
        // For example, WaitMove with floor (2, 3) chosen gives 3^PlayerMoveED^2^3; the choice is
        // then cleared to -1.
        msg += mapSys.choiseX + "^" + mapSys.choiseY;
        mapSys.choiseX = -1;
        mapSys.choiseY = -1;
        // The host does not go over the network to itself.
        if (GameRoot.Instance.IsServer)
        {
            GameRoot.Instance.HandleMsg(msg);
        }
        else
        {
            ClientStart.Send(msg);
        }
    }
}
