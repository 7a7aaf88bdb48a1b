using System.Collections.Generic;

namespace ExSignRules
{
    /// <summary>
    /// A rule as the rule lists show it; Source_path is the enable/disable icon.
    /// </summary>
    public class Rule_list
    {
        public string Rule_Name { get; set; }
        public string Sig_tb_ID { get; set; }
        public string Rule_cond_id { get; set; }
        public string Rule_exc_id { get; set; }
        public string Source_path { get; set; }
        public string Rule_priority { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// One condition of a rule (a tblRuleConditions row).
    /// </summary>
    public class Rule_data
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A condition of a saved rule that was edited: its stored and its new values.
    /// </summary>
    public class Update_Rule_data
    {
        public int rule_number { get; set; }
        public string Pre_Field { get; set; }
        public string Pre_Operator { get; set; }
        public string Pre_Value { get; set; }
        public string New_Field { get; set; }
        public string New_Operator { get; set; }
        public string New_Value { get; set; }
    }

    /// <summary>
    /// A day offered by the Days condition.
    /// </summary>
    public class Days
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The connection settings that Exp_DC_Click writes to a JSON file and Imp_DC_Click reads.
    /// </summary>
    public class SettingsClass
    {
        public string domainName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public bool sentEnabled { get; set; }
        public bool makeCopy { get; set; }
        public string adminEWS { get; set; }
        public string adminUsername { get; set; }
        public string adminPassword { get; set; }
        public int sentMailbox { get; set; }
        public List<string> sentMailboxSelection { get; set; }
    }
}

namespace ExSignRules.Classes
{
    /// <summary>
    /// The same condition under the Classes namespace, where MainWindow.RuleList names it.
    /// </summary>
    public class Rule_data : ExSignRules.Rule_data
    {
    }
}
