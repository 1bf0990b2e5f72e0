namespace Zalritor.Start
{
    /// <summary>"Banned": where a reported cheater is sent; it only tells them so.</summary>
    public static class BannedScene
    {
        public static void Build()
        {
            GameScenes.Core();
            Kit.Text("Text_Banned", Kit.Canvas("Canvas-Banned").transform, "You have been banned.");
        }
    }
}
