/*
 * Builds the set of characteristic names that hold CAN IDs, from a DBC-message-to-suffix table
 * plus fixed XCP, broadcast, config-control and authentication names.
 */
using System.Collections.Generic;
using System.Linq;

namespace jalnodor.Core.Ecu
{
	/// <summary>
	/// Provides mapping between DBC message names and CAN ID characteristic names.
	/// </summary>
	public static class DbcCanIdMap
	{
		/// <summary>
		/// Values become name suffixes for CanIdCharacteristics; the keys are not used in this
		/// class.
		/// </summary>
		public static Dictionary<string, string> Instance = new Dictionary<string, string>
		{
			{ "CFGSTAT", "cfgstat" },
			{ "DIAG", "diag" },
			{ "ECU_INFO", "ecu_info" },
			{ "WS_DATA", "ws_data" },
			{ "WS_INFO", "ws_info" },
			{ "WS_INFO_2", "ws_info_2" },
			{ "WS_IR_DATA", "ir_data" },
		};

		public const string CANIdPrefix = "config.can.can_adaptor_configs.can_";
		public const string XcpCmdIdName = "config.can.can_adaptor_configs.can_xcp_cmd_id";
		public const string XcpRspIdName = "config.can.can_adaptor_configs.can_xcp_res_id";
		/// <summary>
		/// Example: "WS_IR_DATA" maps to "ir_data", giving
		/// "config.can.can_adaptor_configs.can_ir_data_id". Static initializers run in textual
		/// order, so Instance must stay declared above this field.
		/// </summary>
		public static HashSet<string> CanIdCharacteristics = Instance.Values
			.Select(x => CANIdPrefix + x + "_id")
			.ToHashSet();
		/// <summary>
		/// Runs after the field initializers, so these names join the table-derived ones already in
		/// the set.
		/// </summary>
		static DbcCanIdMap()
		{
			CanIdCharacteristics.Add(XcpCmdIdName);
			CanIdCharacteristics.Add(XcpRspIdName);
			CanIdCharacteristics.Add("config.can.xcp_bcast_id");
			CanIdCharacteristics.Add("config.can.can_adaptor_configs.auth_sig_id");
			CanIdCharacteristics.Add("config.can.can_adaptor_configs.can_cfgcntl_id");
			CanIdCharacteristics.Add("config.can.can_adaptor_configs.can_auth_msg_1_id");
			CanIdCharacteristics.Add("config.can.can_adaptor_configs.can_auth_msg_2_id");
			CanIdCharacteristics.Add("config.can.can_adaptor_configs.can_auth_msg_3_id");
		}
	}
}
