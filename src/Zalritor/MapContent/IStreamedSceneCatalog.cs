/*
 * Abstracts a streamed scene catalog: its load state, which keys it lists and their content IDs,
 * download and scene-load requests, and release of the handles those requests return.
 * MapContentService drives every streamed map through these calls.
 */
using System.Collections;
namespace Zalritor.MapContent {
    public enum StreamedCatalogState {
        Absent = 0, Loading = 1, Ready = 2, Failed = 3,
    }
    public interface IStreamedSceneCatalog {
        StreamedCatalogState State { get; }
        IEnumerator EnsureLoaded();
        bool Contains(string key);
        string ContentId(string key);
        StreamedRequest Download(string key);
        void ReleaseDownload(StreamedRequest download);
        StreamedRequest LoadScene(string key);
        bool IsHandleLive(object handle);
        void Release(object handle);
    }
}
