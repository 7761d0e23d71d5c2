/*
 * Collects deferred actions that subclasses queue while visiting, and runs them in the order they
 * were added when PostProcess is called.
 */
using System;
using System.Collections.Generic;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
	{
		IList<Action> postProcessors = new List<Action>();

		protected IList<Action> PostProcessors
		{
			get { return postProcessors; }
		}

		public void PostProcess()
		{
			foreach (var p in PostProcessors)
				p();
		}
	}
}
