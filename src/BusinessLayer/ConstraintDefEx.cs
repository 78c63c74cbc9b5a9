using Quaretix.InShop.BusinessLayer.BusinessConfig;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A copy of a configured constraint whose field SQL can be replaced at run time (e.g. the
    /// delivery time computed from the delivery time settings).
    /// </summary>
    public class ConstraintDefEx : ConstraintDef
    {
        private string _fieldSql;

        /// <summary>
        /// Copies the given constraint; the configuration is the one it was read from.
        /// </summary>
        public ConstraintDefEx(ConstraintDef constraint, BusinessLayerConfig config)
            : base(constraint)
        {
            Config = config;
            _fieldSql = constraint.FieldSQL;
        }

        /// <summary>
        /// The business layer configuration the constraint belongs to.
        /// </summary>
        public BusinessLayerConfig Config { get; private set; }

        /// <summary>
        /// SQL expression of the field; settable.
        /// </summary>
        public override string FieldSQL
        {
            get { return _fieldSql; }
            set { _fieldSql = value; }
        }
    }
}
