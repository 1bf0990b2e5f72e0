/*
 * Shows the end-of-match result. Init publishes this instance through the static s field, and
 * Start wires the optional return button so it leaves the room through GameManager. ShowResultMsg
 * blanks all three team message texts, writes the message into the one that matches the winner,
 * and fires that outcome's UnityEvent, letting listeners switch panels.
 */
using Zalritor;using UnityEngine;using UnityEngine.Events;using UnityEngine.UI;

public class ResultsScreen:MonoBehaviourInit
{
    public static ResultsScreen s;
    public UnityEvent OnRedWon;
    public UnityEvent OnBlueWon;
    public UnityEvent OnTie;
    public Button returnToLobbyBtn;
    public GameObject playerResultPrefab;
    public GameObject panelResults;
    public Text countdownTxt;
    public Text resultsMsgTxt_Red;
    public Text resultsMsgTxt_Blue;
    public Text resultsMsgTxt_Tie;

    protected override void Init()
    {
        s=this;
    }

    void Start()
    {
        if(returnToLobbyBtn!=null)
        {
            returnToLobbyBtn.onClick.AddListener(()=>{GameManager.s.LeaveRoom(false);});
        }
    }

    public void ShowResultMsg( string winningTeam, string msg )
    {
        // Clear any old message
        if(resultsMsgTxt_Red)resultsMsgTxt_Red.text="";
        if(resultsMsgTxt_Blue)resultsMsgTxt_Blue.text="";
        if(resultsMsgTxt_Tie)resultsMsgTxt_Tie.text="";
        // The comparison is exact and case-sensitive, so any other value, including "Red" or null,
        // falls through to the tie branch.
        if(winningTeam=="red")
        {
            // Show result message for red window
            if(resultsMsgTxt_Red)resultsMsgTxt_Red.text=msg;
            OnRedWon?.Invoke();
        }
        else if(winningTeam=="blue")
        {
            // Show result message for blue window
            if(resultsMsgTxt_Blue)resultsMsgTxt_Blue.text=msg;
            OnBlueWon?.Invoke();
        }
        else
        {
            // Show result message for tie window
            if(resultsMsgTxt_Tie)resultsMsgTxt_Tie.text=msg;
            OnTie?.Invoke();
        }
    }
}
