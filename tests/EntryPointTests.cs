using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanvaTia.Tests
{
    public class EntryPointTests
    {
        // Runs Main on an STA thread, closes its window once it is open and returns the window's title.
        private static string RunMainAndCloseWindow()
        {
            var main = new Thread(EntryPoint.Main);
            main.SetApartmentState(ApartmentState.STA);
            main.Start();

            Form window = null;
            for (int i = 0; i < 200 && (window == null || !window.IsHandleCreated); i++)
            {
                Thread.Sleep(100);
                window = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            Assert.NotNull(window);

            string title = (string)window.Invoke(new Func<string>(() => window.Text));
            window.Invoke(new Action(window.Close));
            Assert.True(main.Join(TimeSpan.FromSeconds(20)), "Main did not return after its window closed");
            return title;
        }

        [Fact]
        public void MainOpensTheWindowAndReturnsWhenItCloses()
        {
            Assert.Equal("LanvaTia", RunMainAndCloseWindow());
        }

        [Fact]
        public void ResolverHookedByMainServesEmbeddedAssembliesOnly()
        {
            RunMainAndCloseWindow();

            // Mono answers a load by name with the copy Main already loaded before any handler is
            // asked, so the handler Main hooked is taken from the domain and asked directly.
            var hooked = (ResolveEventHandler)typeof(AppDomain)
                .GetField("AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(AppDomain.CurrentDomain);
            ResolveEventHandler resolve = hooked.GetInvocationList().OfType<ResolveEventHandler>()
                .Last(handler => handler.Method.DeclaringType == typeof(EntryPoint));

            foreach (string name in new[] { "LanvaTiaUI", "LanvaTiaUI, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null" })
            {
                Assert.NotNull(resolve(null, new ResolveEventArgs(name)).GetType("LanvaTiaUI.UiProxy"));
            }
            // A library asked for again is the copy already loaded, not a second one.
            Assert.Same(resolve(null, new ResolveEventArgs("LanvaTiaUI")), resolve(null, new ResolveEventArgs("LanvaTiaUI")));
            Assert.Null(resolve(null, new ResolveEventArgs("LanvaTiaMissing")));
        }
    }
}
