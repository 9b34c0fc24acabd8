using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
	/// <summary>
	/// holds the step data
	/// </summary>
	public class StepDataModel
	{
		/// <summary>
		/// contains the text of the step data
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Is a list of dictionaries containing the parameters to step data text
		/// </summary>
		public List<Dictionary<string, string>> Parameters { get; set; }

		/// <summary>
		/// constructs a StepDataModel
		/// </summary>
		/// <param name="text">the text</param>
		/// <param name="parameters">the parameters for the text</param>
		public StepDataModel(string text, List<Dictionary<string, string>> parameters)
		{
			Text = text;
			// A null parameter list is replaced with an empty one, so Parameters is never null
			// after construction.
			Parameters = parameters ?? new List<Dictionary<string, string>>();
		}

		/// <summary>
		/// initialize a StepModelData from a StepData
		/// </summary>
		/// <param name="stepData"></param>
		public StepDataModel(StepData stepData) : this(stepData?.Text, stepData?.Parameters) { }


		/// <summary>
		/// convert a StepDataModel to a StepData
		/// </summary>
		/// <returns>StepData</returns>
		public StepData ToStepData()
		{
			// A null Text becomes an empty string. Parameters is passed by reference, so changes
			// to the returned list also change this model.
			return new StepData
			{
				Text = Text ?? string.Empty,
				Parameters = Parameters
			};
		}
	}
}
