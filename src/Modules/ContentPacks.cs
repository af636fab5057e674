/*
 * Supplies the mod's RoR2 content pack. Initialize subscribes to ContentManager's provider
 * collection, and the handler adds this instance as a provider. The load step then fills the pack
 * with the craftable definitions gathered in RobAssets, and the generate step copies the pack into
 * the game's output.
 */
using SolreFen.Modules;
using System.Collections;
using System.Collections.Generic;
using R2API;
using RoR2.ContentManagement;

namespace SolreFen.Modules
{
    class ContentPacks : IContentPackProvider
    {
        public void Initialize()
        {
            // This only subscribes; the game invokes the handler later, when it collects
            // providers.
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }
        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }
        public string identifier => Plugin.MODUID;

        internal ContentPack contentPack = new ContentPack();

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            this.contentPack.identifier = this.identifier;
            // The list is copied into an array when content loads. Any recipe added to
            // RobAssets.craftableDefs after this point is not part of the pack.
            contentPack.craftableDefs.Add(RobAssets.craftableDefs.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(this.contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
