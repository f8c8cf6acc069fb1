namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Status of a service as plug-ins report it and the server writes it into a COMMAND.
	/// </summary>
	public interface IServiceStatus
	{
		string Value { get; set; }
		string Name { get; set; }
		string StateDescription { get; set; }
		State State { get; set; }
		uint Progress { get; set; }
		string Substatus { get; set; }
		IError Error { get; set; }

		int GetOptionParam(int nIndex);
		void SetOptionParam(int nValue, int nIndex);
		string GetInnerXmlString();
		string GetXmlString(string strValue);
		string GetString();
		void Clear();
		State String2State(string strXML);
		void UpdateStatus(ref string strCmd, string strParentNode);
		IServiceStatus GetSubstatus(int nItem);
		void SetSubstatus(IServiceStatus Substatus, int nItem);
		void CopyFrom(IServiceStatus SourceStatus);
	}
}
