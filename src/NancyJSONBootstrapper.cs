/*
 * Customizes Nancy's startup. It keeps only the JSON response processor, configures log4net from
 * the application config at startup, and registers ILog factories in the container.
 */
using log4net;
using log4net.Config;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Responses.Negotiation;

using Nancy.TinyIoc;

namespace HCCAPI
{
    public class NancyJSONBootstrapper : DefaultNancyBootstrapper
    {
        /**
         * https://github.com/NancyFx/Nancy/issues/2388
         */
        protected override NancyInternalConfiguration InternalConfiguration {
            get
            {
                return NancyInternalConfiguration.WithOverrides(
                    c =>
                    {
                        // With the default processors cleared, any model a route returns is
                        // rendered as JSON, whatever the Accept header asks for.
                        c.ResponseProcessors.Clear();
                        c.ResponseProcessors.Add(typeof(JsonProcessor));

                    });
            }
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);

            // Configure with no arguments reads the log4net settings from the application's config
            // file. It runs after Nancy's own startup.
            XmlConfigurator.Configure();
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);

            container.Register(typeof(ILog), (c, o) => LogManager.GetLogger(typeof(NancyJSONBootstrapper)));
            container.Register(typeof(ILog), (c, o) => LogManager.GetLogger(typeof(Modules.BaseModule)));
            container.Register(typeof(ILog), (c, o) => LogManager.GetLogger(typeof(Modules.RequestModule)));

            LogManager.GetLogger(typeof(NancyJSONBootstrapper)).Info("register");
        }

    }
}
