using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TestMonitor
{
	/// <summary>
	/// Error codes are registered once, when this type is initialized, under the service name. The
	/// second argument is the key clients see, and the third is the message; {0} is filled with the
	/// offending value. Renaming a key changes what callers receive, so it must stay stable.
	/// InvalidSystemHostName is registered under the key "InvalidSystemHostname", and
	/// SkipCannotBeNegative under "Skip", not under their field names. The strings from nameof
	/// follow the field names, so renaming one of those fields also renames its key.
	/// </summary>
	public static class TestMonitorErrorCodes
	{
		/// <summary>
		/// Invalid result ID: {0}.
		/// </summary>
		public static readonly ErrorCode InvalidResultId =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidResultId), "Invalid result ID: {0}.");
		/// <summary>
		/// Invalid step ID: {0}.
		/// </summary>
		public static readonly ErrorCode InvalidStepId =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidStepId), "Invalid step ID: {0}.");
		/// <summary>
		/// Result ID and parent ID are both missing.
		/// </summary>
		public static readonly ErrorCode ResultAndParentIdsMissing =
			ErrorCode.Register(TestMonitorService.Name, nameof(ResultAndParentIdsMissing), "Result ID and parent ID are both missing.");
		/// <summary>
		/// Program name cannot be missing.
		/// </summary>
		public static readonly ErrorCode ProgramNameMissing =
			ErrorCode.Register(TestMonitorService.Name, nameof(ProgramNameMissing), "Program name cannot be missing.");
		/// <summary>
		/// A status along with a status name must be provided.
		/// </summary>
		public static readonly ErrorCode StatusWithNameMissing =
			ErrorCode.Register(TestMonitorService.Name, nameof(StatusWithNameMissing), "A status along with a status name must be provided.");
		/// <summary>
		/// Test Monitor configuration missing. Please check TestMonitor.json in the Config directory.
		/// </summary>
		public static readonly ErrorCode ConfigurationMissing =
			ErrorCode.Register(TestMonitorService.Name, nameof(ConfigurationMissing), "Test Monitor configuration missing. Please check TestMonitor.json in the Config directory.");
		/// <summary>
		/// Invalid database configuration. Please check TestMonitor.json in the Config directory.
		/// </summary>
		public static readonly ErrorCode InvalidDatabaseConfiguration =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidDatabaseConfiguration), "Invalid database configuration. Please check TestMonitor.json in the Config directory.");
		/// <summary>
		/// There are no steps attached to the given result.
		/// </summary>
		public static readonly ErrorCode NoStepsAttached =
			ErrorCode.Register(TestMonitorService.Name, nameof(NoStepsAttached), "There are no steps attached to the given result.");
		/// <summary>
		/// This file is already attached to this result.
		/// </summary>
		public static readonly ErrorCode FileAlreadyAttached =
			ErrorCode.Register(TestMonitorService.Name, nameof(FileAlreadyAttached), "This file is already attached to this result.");
		/// <summary>
		/// This file is not attached to this result.
		/// </summary>
		public static readonly ErrorCode FileNotAttached =
			ErrorCode.Register(TestMonitorService.Name, nameof(FileNotAttached), "This file is not attached to this result.");
		/// <summary>
		/// Invalid system ID.
		/// </summary>
		public static readonly ErrorCode InvalidSystemId =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidSystemId), "Invalid system ID.");
		/// <summary>
		/// The test system cannot be missing.
		/// </summary>
		public static readonly ErrorCode MissingSystem =
			ErrorCode.Register(TestMonitorService.Name, nameof(MissingSystem), "The test system cannot be missing.");
		/// <summary>
		/// A system hostname must be provided.
		/// </summary>
		public static readonly ErrorCode InvalidSystemHostName =
			ErrorCode.Register(TestMonitorService.Name, "InvalidSystemHostname", "A system hostname must be provided.");
		/// <summary>
		/// Connection to Mongo database timed out.
		/// </summary>
		public static readonly ErrorCode MongoConnectionTimedOut =
			ErrorCode.Register(TestMonitorService.Name, nameof(MongoConnectionTimedOut), "Connection to Mongo database timed out.");
		/// <summary>
		/// The Mongo connection was interrupted.
		/// </summary>
		public static readonly ErrorCode MongoConnectionInterrupted =
			ErrorCode.Register(TestMonitorService.Name, nameof(MongoConnectionInterrupted), "The Mongo connection was interrupted.");
		/// <summary>
		/// Invalid ID: {0}.
		/// </summary>
		public static readonly ErrorCode InvalidId =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidId), "Invalid ID: {0}.");
		/// <summary>
		/// A Mongo-related error occurred.
		/// </summary>
		public static readonly ErrorCode MongoError =
			ErrorCode.Register(TestMonitorService.Name, nameof(MongoError), "A Mongo-related error occurred.");
		/// <summary>
		/// Invalid comparison operator.
		/// </summary>
		public static readonly ErrorCode InvalidComparisonOperatorError =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidComparisonOperatorError), "Invalid comparison operator.");
		/// <summary>
		/// Skip parameter cannot be negative.
		/// </summary>
		public static readonly ErrorCode SkipCannotBeNegative =
			ErrorCode.Register(TestMonitorService.Name, "Skip", "Skip parameter cannot be negative.");
		/// <summary>
		/// The given result ID already exists.
		/// </summary>
		public static readonly ErrorCode DuplicateResultId =
			ErrorCode.Register(TestMonitorService.Name, nameof(DuplicateResultId), "The given result ID already exists.");
		/// <summary>
		/// The given step ID already exists.
		/// </summary>
		public static readonly ErrorCode DuplicateStepId =
			ErrorCode.Register(TestMonitorService.Name, nameof(DuplicateStepId), "The given step ID already exists.");
		/// <summary>
		/// One or more errors occurred.  See the contained list for details of each error.
		/// </summary>
		public static readonly ErrorCode OneOrMoreErrorsOccurred =
			ErrorCode.Register(TestMonitorService.Name, nameof(OneOrMoreErrorsOccurred), "One or more errors occurred.  See the contained list for details of each error.");
		/// <summary>
		/// Cannot update a result ID or a parent ID after the step has been created.
		/// </summary>
		public static readonly ErrorCode IdsAreImmutable =
			ErrorCode.Register(TestMonitorService.Name, nameof(IdsAreImmutable), "Cannot update a result ID or a parent ID after the step has been created.");
		/// <summary>
		/// The supplied values for parent ID and result ID are inconsistent. Steps must follow a tree structure.
		/// </summary>
		public static readonly ErrorCode InconsistentParentAndResultIds =
			ErrorCode.Register(TestMonitorService.Name, nameof(InconsistentParentAndResultIds), "The supplied values for parent ID and result ID are inconsistent. Steps must follow a tree structure.");
		/// <summary>
		/// A cyclic dependency has been detected in the step records. The data in the Test Monitor database is invalid.
		/// </summary>
		public static readonly ErrorCode CycleDetectedInDatabase =
			ErrorCode.Register(TestMonitorService.Name, nameof(CycleDetectedInDatabase), "A cyclic dependency has been detected in the step records. The data in the Test Monitor database is invalid.");
		/// <summary>
		/// The provided parent ID {0} does not exist for the associated result.
		/// </summary>
		public static readonly ErrorCode ParentIdDoesNotExist =
			ErrorCode.Register(TestMonitorService.Name, nameof(ParentIdDoesNotExist), "The provided parent ID {0} does not exist for the associated result.");
		/// <summary>
		/// The relative time query value must be a nonnegative integer.
		/// </summary>
		public static readonly ErrorCode InvalidRelativeTimeValue =
			ErrorCode.Register(TestMonitorService.Name, nameof(InvalidRelativeTimeValue), "The relative time query value must be a nonnegative integer.");
	}
}
