/*
 * Single QA application for the deploy service, built once from the product code and the Services
 * module type and exposed through Current.
 */
using QuabeNix.QA;

namespace QuabeNix.ZALVOTODeploy.QA
{
    internal class QADeployServiceApplication : QAApplication<QAServiceCommand>
    {
        private QADeployServiceApplication()
            : base(Program.Info.ProductCode, QAApplicationModuleType.Services)
        {
        }

        [NotNull]
        public static QADeployServiceApplication Current { get; } = new QADeployServiceApplication();
    }
}
