// The scene models live once, in the AI library (InteractAI.Models), which reads them from the scene XML.
// The script's files name them unqualified beside their own InteractV.Models; these aliases point every
// such name at the library's type.
global using ActorAction = InteractAI.Models.ActorAction;
global using AllyDirective = InteractAI.Models.AllyDirective;
global using AllyReactionOption = InteractAI.Models.AllyReactionOption;
global using AllyReactionType = InteractAI.Enums.AllyReactionType;
global using BranchOption = InteractAI.Models.BranchOption;
global using ScheduledFileSpeech = InteractAI.Models.ScheduledFileSpeech;
global using ScheduledSpeech = InteractAI.Models.ScheduledSpeech;
global using StepDefinition = InteractAI.Models.StepDefinition;
