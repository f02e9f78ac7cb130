using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models
{
    /// <summary>
    /// Base of the models: the namespace they serve, a logger that SetupLog sets, and whether the
    /// model has been initialized.
    /// </summary>
    internal abstract class ModelBase
    {
        protected readonly string m_nameSpace;
        protected Logger m_log;

        public bool IsInitialized { get; protected set; }

        protected ModelBase(string nameSpace)
        {
            m_nameSpace = nameSpace;
            SetupLog();
        }

        protected virtual void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<ModelBase>();
        }
    }
}
