using UnityEngine;

public class BoardManager : MonoBehaviour
{
    #region PUBLIC_VARIABLES

    public static BoardManager Instance;
    [Header("The seat whose turn it is")] public int Turn;

    #endregion

    #region UNITY_METHODS

    void Awake()
    {
        Instance = this;
    }

    #endregion

    #region TURNS

    /// <summary>
    /// The seat that is steps places after turn around the table.
    /// </summary>
    public int ChangeTurn(int steps, int turn)
    {
        return (turn + steps) % GameManager.Instance.NumberOfPlayers;
    }

    #endregion
}
