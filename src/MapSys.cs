/*
 * Holds the floor grid: one floor object per cell under floorRoot plus an int state per cell.
 * SetFloorState keeps the two in step and also shows or hides the object and picks its material.
 * ClickFloor checks a click against BattleSys's permission and the cell's state, moves the single
 * highlighted choice and shows the confirm button. GameWnd later reads choiseX and choiseY and
 * clears them.
 */
using UnityEngine;

public class MapSys : SystemRoot
{
    public GameObject floorPrefab;
    public Transform floorRoot;
    //地板材质：普通，可选，已选
    public Material mapm;
    public Material canChoisem;
    public Material choisedm;

    //玩家点选的地板
    public int choiseX = -1;
    public int choiseY = -1;

    /// <summary>
    /// Indexed [x][y]; both arrays are size by size.
    /// </summary>
    private GameObject[][] floors;
    private int[][] floorStates;

    public void BuildMap(int size)
    {
        // Old floors are only queued for destruction and stay children until the frame ends, so
        // right after a rebuild floorRoot holds both old and new floors.
        for (int i = 0; i < floorRoot.childCount; i++)
        {
            Destroy(floorRoot.GetChild(i).gameObject);
        }
        floors = new GameObject[size][];
        floorStates = new int[size][];
        for (int x = 0; x < size; x++)
        {
            floors[x] = new GameObject[size];
            floorStates[x] = new int[size];
            for (int y = 0; y < size; y++)
            {
                // Floors are created x first, so floor (x, y) is child x * size + y of floorRoot
                // once no old floors remain, and it sits at world position (x, 0, y).
                floors[x][y] = Instantiate(floorPrefab, floorRoot);
                floors[x][y].transform.position = new Vector3(x, 0, y);
                SetFloorState(x, y, (int)MapInfo.Map);
            }
        }
    }

    public void GetFloorPos(int x, int y, out float fx, out float fz)
    {
        // Throws if BuildMap has not run or if (x, y) is out of range.
        Vector3 pos = floors[x][y].transform.position;
        fx = pos.x;
        fz = pos.z;
    }

    public void SetFloorState(int x, int y, int state)
    {
        floorStates[x][y] = state;
        // Only Void hides the floor; Map and Player tiles both use the plain material.
        floors[x][y].SetActive(state != (int)MapInfo.Void);
        MeshRenderer mr = floors[x][y].GetComponent<MeshRenderer>();
        if (state == (int)MapInfo.canChoise)
        {
            mr.material = canChoisem;
        }
        else if (state == (int)MapInfo.choised)
        {
            mr.material = choisedm;
        }
        else
        {
            mr.material = mapm;
        }
    }

    //点击地板（Unity 中由地板转交）
    public void ClickFloor(int x, int y)
    {
        BattleSys battleSys = GameRoot.Instance.battleSys;
        // floors.Length bounds both axes because the grid is square.
        if (!battleSys.isCurCanChoose || x < 0 || y < 0 || x >= floors.Length || y >= floors.Length
            || floorStates[x][y] != (int)MapInfo.canChoise)
        {
            return;
        }
        // The earlier choice loses its highlight only if it is still marked choised, so a cell
        // that changed in the meantime is left alone.
        if (choiseX >= 0 && floorStates[choiseX][choiseY] == (int)MapInfo.choised)
        {
            battleSys.HidePlayerChoisedFloor(choiseX, choiseY);
        }
        choiseX = x;
        choiseY = y;
        battleSys.ShowPlayerChoisedFloor(x, y);
        GameRoot.Instance.gameWnd.dePass.SetActive(true);
    }
}
