/*
 * Groups every use of one workspace-variable expression within a target. The constructor records
 * the first use, and AddParamData appends later uses only when their expression and dimensions
 * match, so the three index lists stay parallel. SystemStorageCompiler keeps one dictionary of
 * these per target name, fills it during CompileStorage and hands it back through
 * GetTargetParameterData.
 */
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand;

namespace NationalInstruments.VeriStand.Compiler
{
    public class ParameterData
    {
        private string m_expression;
        /// <summary>
        /// These are parallel lists: entry k of each describes the same use, so all three always
        /// have the same length, one or more.
        /// </summary>
        private List<int> m_param_indices;
        private List<int> m_data_offsets;
        private List<int> m_model_indices;
        private int m_row_dims;
        private int m_col_dims;

        public ParameterData(string expression, int row_dims, int col_dims, int param_index, int data_offset, int mdl_index)
        {
            m_expression = expression;
            m_row_dims = row_dims;
            m_col_dims = col_dims;
            m_param_indices = new List<int>();
            m_param_indices.Add(param_index);
            m_data_offsets = new List<int>();
            m_data_offsets.Add(data_offset);
            m_model_indices = new List<int>();
            m_model_indices.Add(mdl_index);
        }

        /// <summary>
        /// Both checks return before any list is touched, so a rejected call leaves the object
        /// unchanged; the expression comparison is exact and case-sensitive, and a 2x3 use cannot
        /// join a 3x2 one.
        /// </summary>
        public Error AddParamData(string expression, int row_dims, int col_dims, int param_index, int data_offset, int mdl_index)
        {
            if (expression != m_expression)
            {
                return new Error(ErrorCode.InvalidWorkspaceVarAssignment, "Invalid parameter assignment.");
            }

            if (row_dims != m_row_dims || col_dims != m_col_dims)
            {
                return new Error(ErrorCode.InValidWorkspaceVarRef, "Workspace variable dimension error.");
            }
            m_param_indices.Add(param_index);
            m_data_offsets.Add(data_offset);
            m_model_indices.Add(mdl_index);
            return Error.NoError;
        }

        public string expression
        {
            get
            {
                return m_expression;
            }
        }

        public int row_dims
        {
            get
            {
                return m_row_dims;
            }
        }

        public int col_dims
        {
            get
            {
                return m_col_dims;
            }
        }

        /// <summary>
        /// Each getter copies its list with ToArray, so callers cannot alter the stored indices.
        /// </summary>
        public int[] param_indices
        {
            get
            {
                return m_param_indices.ToArray();
            }
        }

        public int[] data_offsets
        {
            get
            {
                return m_data_offsets.ToArray();
            }
        }

        public int[] model_indices
        {
            get
            {
                return m_model_indices.ToArray();
            }
        }
    }
}
