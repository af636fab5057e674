/*
 * Supplies the mod's content pack to the game's content manager. Initialize subscribes to the
 * provider collection event, and that handler adds this instance. During static loading the pack
 * receives the mod identifier and a snapshot of RobAssets.craftableDefs. Generation then copies
 * that pack into the output, so recipes added to the list after static loading are not included.
 */
using RoR2.ContentManagement;
using System.Linq;

namespace SolreFen.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        internal ContentPack contentPack = new ContentPack();

        public string identifier => Plugin.MODUID;

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {

            contentPack.identifier = identifier;
            contentPack.craftableDefs.Add(RobAssets.craftableDefs.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(this.contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
