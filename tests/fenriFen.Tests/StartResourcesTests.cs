/*
 * Checks that the WPF start page, and every PNG that a built page names, exist in the compiled
 * fenriFen.g.resources. Resource names are read from the assembly holding AppState, and the XAML
 * sources are scanned on disk. Resource keys are lower-case relative paths, with .baml for pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>The start: the URIs of App.xaml and the built pages resolve to entries of fenriFen.g.resources.</summary>
    public class StartResourcesTests
    {
        [Fact]
        public void Startup_page_and_each_image_a_built_page_names_are_in_the_resources()
        {
            var names = new HashSet<string>();
            using (var r = new ResourceReader(typeof(AppState).Assembly.GetManifestResourceStream("fenriFen.g.resources")))
                foreach (DictionaryEntry e in r) names.Add((string)e.Key);
            // Climbs five directories from the test output folder to the application's src folder,
            // so the test depends on that directory layout.
            string src = Path.Combine(AppContext.BaseDirectory, "../../../../../002_fenriFen/src");

            // WPF resolves StartupUri against the application root; resource names are lower case.
            string start = Regex.Match(File.ReadAllText(Path.Combine(src, "App.xaml")), "StartupUri=\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains(Path.ChangeExtension(start, ".baml").ToLowerInvariant(), names);

            var images = new List<string>();
            foreach (string f in Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories))
            {
                string page = Path.GetRelativePath(src, f).Replace('\\', '/').ToLowerInvariant();
                // Pages without a .baml entry are not built, so their images are not checked.
                if (!names.Contains(Path.ChangeExtension(page, ".baml"))) continue; // not built
                string dir = Path.GetDirectoryName(page).Replace('\\', '/');
                // Matches literal Source attributes ending in .png; values containing '{' are
                // excluded, so markup extensions are skipped.
                foreach (Match m in Regex.Matches(File.ReadAllText(f), "Source=\"([^\"{]+\\.png)\""))
                {
                    string uri = m.Groups[1].Value.ToLowerInvariant();
                    // Pack URIs starting with the 20-character /fenrifen;component/ prefix are cut
                    // to root-relative paths. Other URIs resolve from the page's folder, so
                    // images/a.png in views/x.xaml becomes views/images/a.png.
                    images.Add(uri.StartsWith("/fenrifen;component/") ? uri.Substring(20) : (dir == "" ? uri : dir + "/" + uri));
                }
            }
            Assert.NotEmpty(images);
            // Every collected image path must be one of the resource names.
            Assert.Empty(images.Except(names));
        }
    }
}
