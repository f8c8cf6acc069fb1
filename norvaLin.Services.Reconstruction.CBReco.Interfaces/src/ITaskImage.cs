/*
 * Describes one image passed to a task: its identifier, data file, X and Y sizes, index, and its
 * XML form.
 */
using System;

namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ITaskImage
	{
		#region Properties

		string UID { get;set;}
		string DataFilename { get;set;}
		uint SizeX { get;set;}
		uint SizeY { get;set;}
		int Index { get;set;}

		#endregion

		#region Methods

		string GetXmlString();

		#endregion
	}
}
