using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>Plays the lobby's interface sounds; a cue without a clip is silent.</summary>
    public class UiSfxDirector : MonoBehaviour
    {
        public static UiSfxDirector s;

        public AudioSource source;
        public AudioClip levelUp;
        public AudioClip joinRoom;
        public AudioClip createRoom;
        public AudioClip quickJoin;
        public AudioClip invite;
        public AudioClip tabChange;
        public AudioClip friendOnline;
        public AudioClip login;
        public AudioClip chatSend;

        private void Awake()
        {
            s = this;
            if (source == null) { source = GetComponent<AudioSource>(); }
        }

        public void OnLevelUp() { Play(levelUp); }
        public void OnJoinRoom() { Play(joinRoom); }
        public void OnCreateRoom() { Play(createRoom); }
        public void OnQuickJoin() { Play(quickJoin); }
        public void OnInvite() { Play(invite); }
        public void OnTabChange() { Play(tabChange); }
        public void OnFriendOnline() { Play(friendOnline); }
        public void OnLogin() { Play(login); }
        public void OnChatSend() { Play(chatSend); }

        private void Play(AudioClip clip)
        {
            if (clip != null && source != null) { source.PlayOneShot(clip); }
        }
    }
}
