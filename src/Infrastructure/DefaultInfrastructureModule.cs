/*
 * Builds the Autofac container for the infrastructure layer. Fixed repository instances are
 * registered as singletons for the read and write interfaces, and public controller types are
 * auto-activated. BuildContainer returns the module itself, so calls can be chained.
 */
using System.Linq;
using System.Reflection;
using Autofac;
using ValnoVo.Infrastructure.Data;

namespace ValnoVo.Infrastructure
{
    public class DefaultInfrastructureModule
    {
        private IContainer Container { get; set; }

        public DefaultInfrastructureModule BuildContainer()
        {
            var builder = new ContainerBuilder();

            /* Инициализация и регистрация сервисов работы с Data пространством */

            var umkbReadRepository = new UserReadMySqlRepository(new UserReadCacheRepository());
            builder.RegisterInstance(umkbReadRepository).As<Core.Interfaces.Data.IUserReadRepository>().SingleInstance();

            // The write repository is given the same read instance that is registered above, so
            // both interfaces share one read path.
            var umkbWriteRepository = new UserWriteModelingRepository(new UserWriteCacheRepository(), umkbReadRepository);
            builder.RegisterInstance(umkbWriteRepository).As<Core.Interfaces.Data.IUserWriteRepository>().SingleInstance();


            // Only types whose direct base type is BaseControllers match; a class that derives
            // through an intermediate class is not picked up.
            builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
                .PublicOnly()
                .Where(t => t.BaseType == typeof(Application.Api.BaseControllers))
                .AutoActivate();

            Container = builder.Build();
            
            return this;
        }

        public DefaultInfrastructureModule Resolve()
        {
            return this;
        }
    }
}
