/*
 * Data for one player: name, id, team, grid cell, move and attack counts per turn, and alive
 * state, plus the transform that shows it. SetPlayerEntryPos places the model at once, while
 * PlayerJump moves it over 0.3 s.
 */
using DG.Tweening;
using UnityEngine;

public class Player
{
    public string pName;
    public int id;
    public int moveCount = 1;
    public int atkCount = 1;
    public int teamId;
    public int x;
    public int y;
    public PlayerState state = PlayerState.alive;
    public Transform tr;

    public Player(string pName, int id)
    {
        this.pName = pName;
        this.id = id;
    }

    public void SetMA(int move, int atk)
    {
        moveCount = move;
        atkCount = atk;
    }

    public void SetPlayerEntryPos(float x, float z)
    {
        tr.position = new Vector3(x, 0, z);
    }

    public void PlayerJump(float x, float z, AnimationCurve curve, AnimationCurve curve2)
    {
        tr.DOMove(new Vector3(x, 0, z), 0.3f).SetEase(Ease.Linear);
    }
}
