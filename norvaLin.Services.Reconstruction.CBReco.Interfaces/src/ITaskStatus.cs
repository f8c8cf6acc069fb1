/*
 * Contract for a task's status report, implemented by TaskStatus: state, progress, processed image
 * count, error, result, nested sub-task statuses and an XML form.
 */
using System;
using System.Collections;

namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ITaskStatus
	{
		string Name { get;set;}
		TaskState  State { get;set;}
		uint Progress{ get;set;}
		string ProgressDescription { get; set; }
		uint ProcessedImageNumber{ get;set;}
		TaskError Error {get; set;}
		ArrayList SubTaskStatus {get; set;}

		string  GetXmlString();
		string Result {get;set;}
	}
}
