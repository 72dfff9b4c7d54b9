/*
 * Defines one knowledge-modeling command and the reply to a batch of them, plus the raw row and
 * filter shapes used to read the database. A FieldsGARDELIA command names an action, a model and a
 * library with its target ids; UserWriteModelingRepository builds bel link rows with it and Legacy
 * builds varchar attribute rows. FieldsBel carries every column as a string, so loaders convert
 * with Convert or Int and compare against the empty string.
 */
using System.Collections.Generic;

namespace GARDELIANeedStuff
{
    /// <summary>
    /// Одна команда моделирования знаний (Configuration.Repair.ModelinglGARDELIA)
    /// </summary>
    public class FieldsGARDELIA
    {
        public string action { get; set; }
        public string model { get; set; }
        public ushort lib { get; set; }
        public int id { get; set; }
        public int mode { get; set; }
        public int user { get; set; }
        public string level { get; set; }
        public string code { get; set; }
        public string where { get; set; }
        public string value { get; set; }
        public string field { get; set; }
        public string text { get; set; }
        public string master_id { get; set; }
        public string csv_id { get; set; }
        public string csv_master_id { get; set; }
        public string lib_a { get; set; }
        public string id_a { get; set; }
        public string csv_id_a { get; set; }
        public string lib_b { get; set; }
        public string id_b { get; set; }
        public string csv_id_b { get; set; }
        public string value_a { get; set; }
        public string value_b { get; set; }
        public string parent_id { get; set; }
        public string sort { get; set; }
        public string flag { get; set; }
    }

    public class LogModeling
    {
        public int id { get; set; }
    }

    public class ResponseModeling
    {
        /// <summary>
        /// Initialised empty; AddService reads log[0] as the id of the row made by the first
        /// command of the batch.
        /// </summary>
        public List<LogModeling> log { get; set; } = new List<LogModeling>();
        /// <summary>
        /// Non-zero means the batch failed; AddService then throws with coment as the message.
        /// </summary>
        public int totalerror { get; set; }
        public string coment { get; set; }
    }
}

namespace GARDELIANeedStuff.Models
{
    public class FieldsBel
    {
        public int id { get; set; }
        public string master_parent { get; set; }
        public string parent_id { get; set; }
        public string depth { get; set; }
        public string sort { get; set; }
        public string level { get; set; }
        public string nature { get; set; }
        public string code { get; set; }
        public string lib_a { get; set; }
        /// <summary>
        /// Id of the linked row as text: the owning user for devices and services, or the service
        /// row for gateway locks.
        /// </summary>
        public string id_a { get; set; }
        public string lib_b { get; set; }
        public string id_b { get; set; }
        public string sex { get; set; }
        public string value_a { get; set; }
        public string value_b { get; set; }
        public string value_c { get; set; }
        public string value_d { get; set; }
        public string ratio { get; set; }
        public string confirmed { get; set; }
        public string count { get; set; }
        public string flag { get; set; }
    }

    public class FieldsVarchar
    {
        public int master_id { get; set; }
        public string field { get; set; }
        public string value { get; set; }
    }

    public class FieldsDate
    {
        public int master_id { get; set; }
        public string field { get; set; }
        public System.DateTime value { get; set; }
    }

    public enum FiltrCondition { EQUALS, IN }

    public enum FiltrFields { Id, Code, Level, LibA, IdA, LibB, MasterId }

    public class FiltrGardeliaRead
    {
        public FiltrFields Field { get; set; }
        public FiltrCondition Condition { get; set; }
        /// <summary>
        /// Filter in LoadControllers puts exactly one value here, with EQUALS.
        /// </summary>
        public List<string> Vals { get; set; }
    }
}
