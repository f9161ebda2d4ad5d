/*
 * Rewrites a parallel diagram held as MetaTextLine trees: `handlers` holds groups of handlers,
 * `main` is where replaced handlers are removed from, and `machine` holds the state machine under
 * "States". RunOptimization runs a fixed sequence of passes and returns how many changes it
 * counted. Most passes first collect candidate handlers while scanning every group except
 * "<root>", and only then split, simplify or remove them. FixParents is called again after batches
 * of structural edits. The helpers in this part compare and merge equal "@es" states, detect
 * clashing incoming transitions, split a handler's shared receive part into chained handlers, and
 * drop verify conditions that the machine already guarantees.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

#endregion

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		#region Функции оптимизации параллельных диаграмм

		/// <summary>
		/// Decides whether s1 and s2 may be merged, looking both at their own outgoing transitions
		/// and at every transition in `states` that leads into them.
		/// </summary>
		private static bool CompareStates
			(MetaTextLine s1, MetaTextLine s2, MetaTextLine states)
		{
			// они должны быть одинакового типа (концевыми)
			MetaTextLine e1 = s1.QueryNode("IsEndState");
			MetaTextLine e2 = s2.QueryNode("IsEndState");

			// A missing IsEndState node on either state means the two are never treated as equal.
			if ((e1 == null) || (e2 == null) || (e1.KeyValue != e2.KeyValue))
				return false;

			// переходы из них должны быть одинаковы
			MetaTextLine t1 = s1.QueryNode("Transitions");
			MetaTextLine t2 = s2.QueryNode("Transitions");

			if (t1 == null || t2 == null)
				return false;

			// The Transitions nodes' own values must match before their children are compared.
			if (t1.KeyValue != t2.KeyValue)
				return false;

			// переходы должны быть одинаковыми
			String activator = "";
			// хотя бы один переход в t1 должен совпадать с переходом в t2
			Boolean ret = false;

			// Every outgoing transition of s1 must carry the same value, which is the single
			// activator. The first non-empty value fixes it, and any later different value rejects
			// the pair.
			foreach (MetaTextLine h1 in t1.Nodes)
			{
				if (String.IsNullOrEmpty(activator))
					activator = h1.KeyValue;
				else
				if (activator != h1.KeyValue)
					return false;

				// A transition with the same key in s2 must be equal as a whole. At least one such
				// match is needed to set ret.
				MetaTextLine h2 = t2.QueryNode(h1.Key);

				if (null != h2)
				{
					if (!MetaTextLine.IsEqual(h2, h1))
						return false;

					ret = true;
				}

				// Если один из них обычный переход, а другой секция Default
				// в этих случаях тоже рассматриваем переходы как несовпадающие
				foreach (MetaTextLine h3 in t2.Nodes)
				{
					// Substring(0, Length - 8) strips the 8-character ".Default" suffix. For
					// example, "In.Default" gives "In", so any s2 key starting with "In" rejects
					// the pair. The check also runs the other way round.
					if (h1.Key.EndsWith(".Default")
						&& h3.Key.StartsWith(h1.Key.Substring(0, h1.Key.Length - 8)))
					{
						return false;
					}

					if (h3.Key.EndsWith(".Default")
						&& h1.Key.StartsWith(h3.Key.Substring(0, h3.Key.Length - 8)))
					{
						return false;
					}
				}
			}

			// Rejects the pair if no transition matched or if no activator value was found. An
			// empty t1 always ends here.
			if (!ret || String.IsNullOrEmpty(activator))
				return false;

			// теоретически тут не должно быть переходов, на которые нет ссылок в t2
			foreach (MetaTextLine h2 in t2.Nodes)
			{
				// s2's transitions must all use the activator taken from s1 as well.
				if (activator != h2.KeyValue)
					return false;
			}

			// Дополнительное условие : не должно быть переходов,
			// которые будет приводить к одним обработчикам, при переходе в s1 и в s2.
			// Например переход
			// In { Default : H1 }
			// после сцепления, будет переход в In { Transitions { Default : H1 } s1 : H2 }
			// В результате при переходе в In{s2} finish в s2 переход не выполнится, 
			// а будет переход в s1 затем для студентов в H1 finish с установкой x = s1 
			// получится что на самом деле студент оказался в состоянии s2, а значение переменной x 
			// нам говорит что студент находится в состоянии s1.

			List<MetaTextLine> st1 = new List<MetaTextLine>();
			List<MetaTextLine> st2 = new List<MetaTextLine>();

			// Gathers every transition in the machine whose value names s1 or s2 as its target.
			// These are the transitions that would collide once both states become one.
			foreach (MetaTextLine s in states.Nodes)
			{
				MetaTextLine ts = s.QueryNode("Transitions");

				if (ts == null)
					continue;

				foreach (MetaTextLine st in ts.Nodes)
				{
					if (st.KeyValue == s1.Key)
						st1.Add(st);
					else
					if (st.KeyValue == s2.Key)
						st2.Add(st);
				}
			}

			// One conflicting pair of incoming transitions is enough to keep the states apart.
			foreach (MetaTextLine mt1 in st1)
			{
				if (FindConflict(st2, mt1))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Reports a clash between `transition` and any item of `transitions`. A clash is either
		/// the same key with Handler children that are not equal, or a ".Default" key on one side
		/// whose prefix starts the other key.
		/// </summary>
		private static Boolean FindConflict(IEnumerable<MetaTextLine> transitions, MetaTextLine transition)
		{
			foreach (MetaTextLine h1 in transitions)
			{
				if (h1.Key == transition.Key)
				{
					MetaTextLine hc1 = h1.QueryNode("Handler");
					MetaTextLine hc2 = transition.QueryNode("Handler");

					if (!MetaTextLine.IsEqual(hc1, hc2))
						return true;
				}

				if (h1.Key.EndsWith(".Default"))
				{
					if (transition.Key.StartsWith(h1.Key.Substring(0, h1.Key.Length - 8)))
						return true;
				}

				if (transition.Key.EndsWith(".Default"))
				{
					if (h1.Key.StartsWith(transition.Key.Substring(0, transition.Key.Length - 8)))
						return true;
				}
			}

			return false;
		}


		/// <summary>
		/// The stricter comparison that SimplifyMachine uses. It needs the same child count, the
		/// same IsEndState value, and Transitions with the same child count that are fully equal.
		/// </summary>
		private static Boolean CompareStates(MetaTextLine s1, MetaTextLine s2)
		{
			// они должны быть одинакового типа (концевыми)
			if (s1.Nodes.Count != s2.Nodes.Count)
				return false;

			MetaTextLine e1 = s1.QueryNode("IsEndState");
			MetaTextLine e2 = s2.QueryNode("IsEndState");

			if ((e1 == null) || (e2 == null) || (e1.KeyValue != e2.KeyValue))
				return false;

			// переходы из них должны быть одинаковы
			MetaTextLine t1 = s1.QueryNode("Transitions");
			MetaTextLine t2 = s2.QueryNode("Transitions");

			if ((t1 == null) || (t2 == null) || (t1.Nodes.Count != t2.Nodes.Count))
				return false;

			return MetaTextLine.IsEqual(t1, t2);
		}

		/// <summary>
		/// Оптимизация параллельной диаграммы
		///  - удаление лишних секций verify
		///  - разделение обработчиков в случае, если они содержат только один Set, в верификаторе секцию
		/// с парой let Kind = 'activator' enter
		/// </summary>
		/// <param name="handlers"></param>
		/// <param name="machine"></param>
		private static Int32 RunOptimization
			(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine)
		{
			// Each split, simplification or removal adds to ret, which is returned as the count of
			// applied optimizations.
			Int32 ret = 0;
			// сначала удаляем лишние секции Default в обработчиках
			foreach (MetaTextLine h in handlers.Nodes)
			{
				// Each pass skips the "<root>" group and treats the children of every other group
				// as handlers.
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					if (RemoveDefaultSectionInVerify(s, machine))
						++ret;
				}
			}

			// Корректируем структуру активаторов под новый формат,
			// при обработке могут не сработать несколько оптимизаций т.к. они зависят от специфики представления в секции Verify
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Restructures activator usage without counting a change. Later passes rely on
					// this Verify layout.
					SimplifyActivatorUsage(s);
					SimplifyActivatorUsageInSendRaise(s);
				}
			}

			FixParents(handlers);

			#region PassOne

			// Первый этап - разделяем обработчики чтоб не было грязных переходов и многоакторных обработчиков

			List<MetaTextLine> todel = new List<MetaTextLine>();

			// проходим по handlers, ищем разделяемые обработчики
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					if (!CanDisjoinHandler(s))
						continue;

					Console.WriteLine("[AI] Разделение обработчика : " + s.Key);

					// Candidates are only collected here and split afterwards, so nodes are not
					// added or removed while handlers.Nodes is being enumerated.
					todel.Add(s);
				}
			}

			// разделяем обработчики по секциям переходов
			foreach (MetaTextLine handler in todel)
			{
				// The split copies are produced first, then the original is removed from main.
				SplitHandler(handler, main, machine);
				main.RemoveNode(handler);
				++ret;
			}

			todel.Clear();

			#endregion

			#region PassOneB

			// Pairs each handler with the set of activators it is to be split by.
			List<KeyValuePair<MetaTextLine, HashSet<String>>> killlist = new List<KeyValuePair<MetaTextLine, HashSet<String>>>();

			// проходим по handlers, ищем разделяемые обработчики
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					HashSet<String> al = CanDisjoinHandlerWithDefaultSection(s);

					// An empty set means the handler cannot be split on a Default section.
					if (al.Count <= 0)
						continue;

					Console.WriteLine("[AI] Разделение обработчика с секцией Default : " + s.Key);

					killlist.Add(new KeyValuePair<MetaTextLine, HashSet<string>>(s, al));
					// The machine is checked for each candidate during the scan, before any split
					// happens.
					VerifyStateMachineForDisjoin(s, al, machine);
				}
			}

			// разделяем обработчики по секциям переходов
			foreach (KeyValuePair<MetaTextLine, HashSet<String>> p in killlist)
			{
				SplitHandler(p, main, machine);
				main.RemoveNode(p.Key);
				++ret;
			}

			todel.Clear();

			#endregion

			#region PassTwo

			// Второй этап - разделение обработчиков, которые содержат секции с активацией по Send/Receive

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					if (CanSplitSendReceiveHandler(s))
					{
						Console.WriteLine("[AI] Разделение обработчика : " + s.Key);
						todel.Add(s);
					}
				}
			}

			foreach (MetaTextLine s in todel)
			{
				// The original is removed from main only when SplitSendReceiveHandler returns
				// false. The counter rises in both cases.
				if (!SplitSendReceiveHandler(s, main, machine))
				{
					main.RemoveNode(s);
				}

				++ret;
			}

			todel.Clear();

			#endregion

			#region PassThree

			// Третий этап - упрощение диаграммы и верификатора

			#region вытаскиваем в отдельную диаграмму обработку активаторных секций в которых нет 
			// обработки id студента

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					if (CanSimplifyHandler(s))
					{
						Console.WriteLine("[AI] Разделение обработчика по линии Send/Receive : " + s.Key);
						todel.Add(s);
						// ret rises here and again when the handler is simplified below, so each
						// handler found here adds two.
						++ret;
					}
				}
			}

			foreach (MetaTextLine s in todel)
			{
				SimplifyHandler(s, main, machine);
				main.RemoveNode(s);
				++ret;
			}

			todel.Clear();

			#endregion

			#region Ищем упрощаемые обработчики

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// These handlers are only recorded here. SimplifyVerifyHandler is applied to
					// them after TrySimplifyVerify has run on every handler.
					if (CanSimplifyVerifyHandler(s))
					{
						Console.WriteLine("[AI] Упрощение обработчика : " + s.Key);
						todel.Add(s);
						++ret;
					}
				}
			}

			#endregion

			#region удаляем необязательные секции проверки

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
					TrySimplifyVerify(s);
			}

			#endregion

			#region изменяем начальные состояния обработчиков в автомате состояний

			foreach (MetaTextLine s in todel)
			{
				SimplifyVerifyHandler(s, main, machine);
				main.RemoveNode(s);
				++ret;
			}

			#endregion

			#endregion

			#region PassFour

			// Четвертый этап - удаление повторяющихся обработчиков

			FixParents(handlers);

			#region проходим по handlers, сортируем удаляемый обработчик
			// Redundant verify sections are removed before handlers are compared, so handlers that
			// differ only in those sections can match.
			RemoveRedundantVerify(handlers);

			Dictionary<String, String> redundancy = new Dictionary<string, string>();

			// Within each group, every later handler equal to an earlier one is mapped to the
			// earliest. For example, with handlers A, B, C where only A equals C, redundancy gets
			// C → A, and C is not used as a base afterwards. Dictionary.Add throws if the same key
			// is recorded twice.
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				List<Boolean> checker = new List<Boolean>();

				for (Int32 j = 0; j < h.Nodes.Count; j++)
					checker.Add(false);

				for (Int32 j = 0; j < h.Nodes.Count; j++)
				{
					if (checker[j])
						continue;

					for (Int32 j2 = j + 1; j2 < h.Nodes.Count; j2++)
					{
						if (CompareHandlers(h.Nodes[j], h.Nodes[j2]))
						{
							redundancy.Add(h.Nodes[j2].Key, h.Nodes[j].Key);
							checker[j2] = true;
							continue;
						}
					}
				}
			}

			foreach (KeyValuePair<String, String> p in redundancy)
			{
				// The machine is updated with the kept name (p.Value) and the dropped name (p.Key)
				// before the duplicate leaves main.
				ChangeHandlerTo(machine, p.Value, p.Key);
				Console.WriteLine("[AI] Удаление ненужного обработчика : " + p.Key);
				main.RemoveNode(p.Key);
				++ret;
			}

			#endregion

			#endregion

			#region PassFive

			// Пятый этап - разделение диаграмм, где сливается ветка Default с условием в Verify

			todel.Clear();

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Pass five collects handlers whose Default section can be split off.
					if (CanDisjoinDefaultSection(s))
					{
						Console.WriteLine("[AI] Splitting default section in handler : " + s.Key);
						todel.Add(s);
					}
				}
			}

			foreach (MetaTextLine s in todel)
			{
				SimplifyVerifyHandlerWithDefault(s, main, machine);
				main.RemoveNode(s);
				++ret;
			}

			#endregion

			#region PassSix

			// Шестой этап - объединение секций в обработчиках (без сетов)

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Counts each handler whose verify sections were merged.
					if (MergeVerifySections(s))
						++ret;
				}
			}

			#endregion

			#region PassSeven

			FixParents(handlers);
			RemoveRedundantVerify(handlers);

			FixParents(handlers);
			UpdateStepNumbers(handlers);

			#endregion

			#region Удаление ненужных состояний / переходов

			// проходимся по handlers, ищем обработчики, переходы по которым невозможны

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
					DetectRedundantHandlers(s);
			}

			// The machine may have no States node. In that case the unlinking step below is
			// skipped, and SimplifyMachine returns at once on null.
			MetaTextLine states = machine.QueryNode("States");

			if (states != null)
			{
				foreach (String sh in FHandlersToDelete)
				{
					foreach (MetaTextLine ss in states.Nodes)
					{
						MetaTextLine ts = ss.QueryNode("Transitions");

						if (ts == null)
							continue;

						foreach (MetaTextLine st in ts.Nodes)
						{
							MetaTextLine th = st.QueryNode("Handler");

							if (th == null)
								continue;

							// Only the Handler child is removed. The transition itself stays in
							// the state.
							if (th.KeyValue == sh)
							{
								st.RemoveNode("Handler");
							}
						}
					}
				}
			}

			#endregion

			#region PassEight

			// Восьмой этап - разделение верификаторов

			FixLengthOnRegister(handlers);

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Counts each handler whose verify sections were merged at this point.
					if (TryMergeVerifySections(s))
						++ret;
				}
			}

			FixParents(handlers);

			todel.Clear();
			List<MetaTextLine> ntodel = new List<MetaTextLine>();

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Returns the receive section that can be moved out, or null if the handler
					// cannot be split this way.
					MetaTextLine receive = CanReceiveBeDisjoined(s);

					if (receive != null)
					{
						Console.WriteLine("[AI] Disjoining receive sections from {0} handler", s.Key);
						todel.AddRange(DisjoinReceiveFromHandler(s, receive, machine));
						ntodel.Add(s);
						++ret;
					}
				}
			}

			// Only the first group other than "<root>" gets the removals and the new handlers,
			// because of the break below.
			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				h.RemoveNodes(ntodel);
				h.AddRange(todel);

				break;
			}

			todel.Clear();
			ntodel.Clear();

			#endregion

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// A verify that can be split is replaced by a chain of handlers built from it.
					if (CanVerifyBeSplit(s))
					{
						Console.WriteLine("[AI] Splitting verify in handler {0}", s.Key);
						todel.AddRange(MakeChainFromHandler(s, machine));
						ntodel.Add(s);
					}
				}
			}

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				h.RemoveNodes(ntodel);
				h.AddRange(todel);

				break;
			}

			FixParents(handlers);

			#region And eleven - Мелкие исправления / попытка немного расширить область оптимизации

			// ранее искались простые Set - теперь пробуем искать не простые т.е. находящиеся внутри секции Verify

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Only handlers whose value is "1" are considered here.
					if (s.KeyValue == "1")
					{
						HashSet<String> la = GetActivatorsListForHandler(s.Key, machine);

						// имеет смысл только в том случае, если обработчик связан c 1 активатором
						if (la.Count == 1)
						{
							MetaTextLine verify = s.QueryNode("Verify");

							if (verify != null && 
								SimplifyVerifySectionsType(verify, la.First()))
								++ret;
						}

						SimplifyActivatorUsage(s);
						MinimizeSetSections(s);
					}
				}
			}

			// Выпиливаем излишние состояния в диаграмме состояний

			SimplifyMachine(states);

			#endregion

			#region Обработка случаев с области пересечения активаторов (общая часть делится в отдельную новую диаграмму)

			todel.Clear();
			ntodel.Clear();

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// A handler counts as replaced only if TryDisjoinCommonPart added nodes to
					// todel.
					Int32 before = todel.Count;

					todel.AddRange(TryDisjoinCommonPart(s, machine));

					if (todel.Count != before)
						ntodel.Add(s);
				}
			}


			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				h.RemoveNodes(ntodel);
				h.AddRange(todel);

				break;
			}

			SimplifyMachine(states);

			#endregion

			#region Упрощение секции verify (выпиливание условий, которые обрабатываются автоматом состояний)

			foreach (MetaTextLine h in handlers.Nodes)
			{
				if (h.Key == "<root>")
					continue;

				foreach (MetaTextLine s in h.Nodes)
				{
					// Handlers with value "1" drop matching "?activator.Kind" conditions. All
					// others drop matching "?event.Kind" conditions.
					if (s.KeyValue == "1")
					{
						HashSet<String> la = GetActivatorsListForHandler(s.Key, machine);

						// имеет смысл только в том случае, если обработчик связан c 1 активатором
						if (la.Count == 1)
						{
							TryCompressConditionActivator(s, la.First());
						}
					}
					else
					{
						HashSet<String> la = GetActivatorsListForHandler(s.Key, machine);

						// имеет смысл только в том случае, если обработчик связан c 1 активатором
						if (la.Count == 1)
						{
							TryCompressConditionEvent(s, la.First());
						}
					}

					if (TryRemoveRedundantSections(s))
						++ret;
				}
				// FixLengthOnRegister runs once per group, after that group's handlers have been
				// compressed.
				FixLengthOnRegister(handlers);
			}

			#endregion

			return ret;
		}

		/// <summary>
		/// Removes later verify sections whose single activator equals that of an earlier
		/// single-activator section. Returns true if anything was removed.
		/// </summary>
		private static Boolean TryRemoveRedundantSections(MetaTextLine h)
		{
			MetaTextLine verify = h.QueryNode("Verify");

			if (verify == null)
				return false;

			Boolean ret = false;

			// The last section is never used as a base, because it has nothing after it. The bound
			// is read again on each iteration, so removals shrink the loop.
			for (Int32 i = 0; i < verify.Nodes.Count - 1; i++)
			{
				MetaTextLine s = verify.Nodes[i];
				IList<MetaTextLine> sal = FindActivators(s);

				if (sal.Count != 1)
					continue;

				List<MetaTextLine> removelist = new List<MetaTextLine>();

				// если в секции "*" ищем условия NP[i] == ANY
				if (verify.Nodes[i].KeyValue == "*")
				{
					for (Int32 o = i + 1; o < verify.Nodes.Count; o++)
					{
						IList<MetaTextLine> sa = FindActivators(verify.Nodes[o]);

						if (sa.Count != 1)
							continue;

						if (MetaTextLine.IsEqual(sal[0], sa[0]))
							removelist.Add(verify.Nodes[o]);
					}
				}
				else
				{
					for (Int32 o = i + 1; o < verify.Nodes.Count; o++)
					{
						if (verify.Nodes[o].KeyValue != verify.Nodes[i].KeyValue)
							continue;

						IList<MetaTextLine> sa = FindActivators(verify.Nodes[o]);

						if (sa.Count != 1)
							continue;

						if (MetaTextLine.IsEqual(sal[0], sa[0]))
							removelist.Add(verify.Nodes[o]);
					}
				}

				verify.RemoveNodes(removelist);
				ret |= removelist.Count > 0;
			}

			return ret;
		}

		/// <summary>
		/// With one known activator, a "?event.Kind" condition in a "-" section that equals "&lt;"
		/// + activator + "&gt;" is always true, so it is dropped. For example, with activator
		/// Login, the value "&lt;Login&gt;" is removed.
		/// </summary>
		private static void TryCompressConditionEvent(MetaTextLine h, String activator)
		{
			MetaTextLine verify = h.QueryNode("Verify");

			if (verify == null)
				return;

			foreach (MetaTextLine v in verify.Nodes)
			{
				if (v.KeyValue == "-")
				{
					MetaTextLine r = v.QueryNode("?event.Kind");

					if (r != null)
					{
						if (r.KeyValue == "<" + activator + ">")
							v.RemoveNode(r);
					}
				}
			}
		}

		/// <summary>
		/// Does the same as TryCompressConditionEvent, but for "?activator.Kind" conditions.
		/// </summary>
		private static void TryCompressConditionActivator(MetaTextLine h, String activator)
		{
			MetaTextLine verify = h.QueryNode("Verify");

			if (verify == null)
				return;

			foreach (MetaTextLine v in verify.Nodes)
			{
				if (v.KeyValue == "-")
				{
					MetaTextLine r = v.QueryNode("?activator.Kind");

					if (r != null)
					{
						if (r.KeyValue == "<" + activator + ">")
							v.RemoveNode(r);
					}
				}
			}
		}

		/// <summary>
		/// Splits a handler only when its Verify has at least two sections, none of them "-" or
		/// keyed Default, and each has a receive reaction. The distinct reactions must number two
		/// or three. Any other case returns an empty list.
		/// </summary>
		private static IEnumerable<MetaTextLine> TryDisjoinCommonPart(MetaTextLine h, MetaTextLine machine)
		{
			List<MetaTextLine> ret = new List<MetaTextLine>();

			MetaTextLine verify = h.QueryNode("Verify");

			if (verify == null)
				return ret;

			if (verify.Nodes.Count < 2)
				return ret;

			List<MetaTextLine> reactions = new List<MetaTextLine>();

			foreach (MetaTextLine n in verify.Nodes)
			{
				if (n.KeyValue == "-")
					return ret;

				if (n.Key == "Default")
					return ret;

				MetaTextLine reaction = QueryReceiveFromReaction(n);

				if (null == reaction)
					return ret;

				reactions.Add(reaction);
			}

			// находим уникальные среди них
			IList<MetaTextLine> unique = MetaTextLine.FindUniqueNodes(reactions);

			switch (unique.Count)
			{
				case 2:
					return TryDisjoinCommonPart2Parts(h, machine, unique, ret);

				case 3:
					return TryDisjoinCommonPart3Parts(h, machine, unique, ret);

				default:
					return ret;
			}
		}

		/// <summary>
		/// Returns three new handlers, or `result` unchanged if the reactions cannot be ordered or
		/// share activators.
		/// </summary>
		private static IEnumerable<MetaTextLine> TryDisjoinCommonPart2Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
		{
			MetaTextLine r1;
			MetaTextLine r2;

			// r2 is the reaction whose every child receives from the other reaction, r1. If
			// neither reaction fits, nothing is split.
			if (IsAllReceivePathsContainsSection(reactions[0], reactions[1]))
			{
				r1 = reactions[1];
				r2 = reactions[0];
			}
			else if (IsAllReceivePathsContainsSection(reactions[1], reactions[0]))
			{
				r1 = reactions[0];
				r2 = reactions[1];
			}
			else
				return result;

			HashSet<String> a1 = new HashSet<string>();
			HashSet<String> a2 = new HashSet<string>();

			foreach (MetaTextLine s in r1.Nodes)
			{
				a1.UnionWith(FindActivatorsInSection(s));
			}

			foreach (MetaTextLine s in r2.Nodes)
			{
				a2.UnionWith(FindActivatorsInSection(s));
			}

			// Both parts must use disjoint activator sets to become separate handlers.
			if (Intersect(a1, a2).Count > 0)
			{
				return result;
			}

			// n1 is a copy of the original with every receive removed. n2 holds r2 without
			// receives, and n3 holds r1 unchanged.
			MetaTextLine n1 = h.Clone();
			n1.Key = QueryNewHandlerName();
			RemoveReceiveFromReactionsInAllSections(n1.QueryNode("Verify"));

			// The key given by the constructor text is overwritten at once with a fresh handler
			// name.
			MetaTextLine n2 = new MetaTextLine(0, "H : 2");
			n2.Key = QueryNewHandlerName();
			n2.AddChildren(r2.Clone());
			// The cloned reaction is renamed Verify, so it becomes the new handler's Verify
			// section.
			n2.Nodes[0].Key = "Verify";
			RemoveReceiveFromReactionsInAllSections(n2.Nodes[0]);

			MetaTextLine n3 = new MetaTextLine(0, "H : 2");
			n3.Key = QueryNewHandlerName();
			n3.AddChildren(r1.Clone());
			n3.Nodes[0].Key = "Verify";

			// The original handler key and the three new names are wired into the machine with the
			// activator sets of r1 and r2.
			MakeLoopAndChainInMachine(machine, h.Key, n1.Key, n3.Key, n2.Key, a1, a2);

			result.Add(n1);
			result.Add(n2);
			result.Add(n3);

			return result;
		}

		/// <summary>
		/// Follows the two-part case but tries four orderings to find the base reaction r1 and the
		/// dependent r2. The remaining r3 must also receive entirely from r1.
		/// </summary>
		private static IEnumerable<MetaTextLine> TryDisjoinCommonPart3Parts(MetaTextLine h, MetaTextLine machine, IList<MetaTextLine> reactions, List<MetaTextLine> result)
		{
			MetaTextLine r1;
			MetaTextLine r2;
			MetaTextLine r3;

			if (IsAllReceivePathsContainsSection(reactions[0], reactions[1]))
			{
				r1 = reactions[1];
				r2 = reactions[0];
				r3 = reactions[2];
			}
			else if (IsAllReceivePathsContainsSection(reactions[1], reactions[0]))
			{
				r1 = reactions[0];
				r2 = reactions[1];
				r3 = reactions[2];
			}
			else if (IsAllReceivePathsContainsSection(reactions[0], reactions[2]))
			{
				r1 = reactions[2];
				r2 = reactions[0];
				r3 = reactions[1];
			}
			else if (IsAllReceivePathsContainsSection(reactions[2], reactions[0]))
			{
				r1 = reactions[0];
				r2 = reactions[2];
				r3 = reactions[1];
			}
			else
				return result;

			if (!IsAllReceivePathsContainsSection(r3, r1))
				return result;

			HashSet<String> a1 = new HashSet<string>();
			HashSet<String> a2 = new HashSet<string>();
			HashSet<String> a3 = new HashSet<string>();

			foreach (MetaTextLine s in r1.Nodes)
			{
				a1.UnionWith(FindActivatorsInSection(s));
			}

			foreach (MetaTextLine s in r2.Nodes)
			{
				a2.UnionWith(FindActivatorsInSection(s));
			}

			// All three activator sets must be pairwise disjoint.
			if (Intersect(a1, a2).Count > 0)
			{
				return result;
			}

			foreach (MetaTextLine s in r3.Nodes)
			{
				a3.UnionWith(FindActivatorsInSection(s));
			}

			if (Intersect(a1, a3).Count > 0)
			{
				return result;
			}

			if (Intersect(a2, a3).Count > 0)
			{
				return result;
			}

			MetaTextLine n1 = h.Clone();
			n1.Key = QueryNewHandlerName();
			RemoveReceiveFromReactionsInAllSections(n1.QueryNode("Verify"));

			MetaTextLine n2 = new MetaTextLine(0, "H : 2");
			n2.Key = QueryNewHandlerName();
			n2.AddChildren(r2.Clone());
			n2.Nodes[0].Key = "Verify";
			RemoveReceiveFromReactionsInAllSections(n2.Nodes[0]);

			MetaTextLine n3 = new MetaTextLine(0, "H : 2");
			n3.Key = QueryNewHandlerName();
			n3.AddChildren(r3.Clone());
			n3.Nodes[0].Key = "Verify";
			RemoveReceiveFromReactionsInAllSections(n3.Nodes[0]);

			MetaTextLine n4 = new MetaTextLine(0, "H : 2");
			n4.Key = QueryNewHandlerName();
			n4.AddChildren(r1.Clone());
			n4.Nodes[0].Key = "Verify";

			// n4 carries r1 unchanged, while n2 and n3 have their receives removed.
			MakeLoopAndChainInMachine(machine, h.Key, n1.Key, n4.Key, n2.Key, n3.Key, a1, a2, a3);

			result.Add(n1);
			result.Add(n2);
			result.Add(n3);
			result.Add(n4);

			return result;
		}

		/// <summary>
		/// Keeps the order of s1 and repeats any duplicates from s1. Callers here only test whether
		/// the result is empty.
		/// </summary>
		private static IList<String> Intersect(IEnumerable<String> s1, IEnumerable<String> s2)
		{
			List<String> ret = new List<string>();

			foreach (String s in s1)
				if (s2.Contains(s))
					ret.Add(s);

			return ret;
		}

		/// <summary>
		/// True only when `section` has children and each child's receive-from reaction equals
		/// `part`. An empty section gives false.
		/// </summary>
		private static Boolean IsAllReceivePathsContainsSection(MetaTextLine section, MetaTextLine part)
		{
			if (section.Nodes.Count == 0)
				return false;

			foreach (MetaTextLine s in section.Nodes)
			{
				MetaTextLine reaction = QueryReceiveFromReaction(s);

				if (null == reaction)
					return false;

				if (!MetaTextLine.IsEqual(reaction, part))
					return false;
			}

			return true;
		}

		private static void SimplifyMachine(MetaTextLine states)
		{
			if (states == null)
				return;

			List<KeyValuePair<MetaTextLine, MetaTextLine>> dl = new List<KeyValuePair<MetaTextLine, MetaTextLine>>();

			do
			{
				dl.Clear();

				List<MetaTextLine> l = new List<MetaTextLine>();

				foreach (MetaTextLine ss in states.Nodes)
				{
					if (ss.Key.StartsWith("@es"))
						l.Add(ss);
				}

				// One round records at most 100 pairs.
				for (Int32 i = 0; i < l.Count - 1 && dl.Count < 100; i++)
				{
					for (Int32 j = i + 1; j < l.Count && dl.Count < 100; j++)
					{
						if (CompareStates(l[i], l[j]))
						{
							dl.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(l[i], l[j]));
						}
					}
				}

				foreach (KeyValuePair<MetaTextLine, MetaTextLine> p in dl)
				{
					// The second state of a pair is dropped and links to it are pointed at the
					// first. If RemoveNode returns false, which can happen when a state already
					// went in this round, no links are changed.
					if (states.RemoveNode(p.Value))
					{
						Console.WriteLine("[AI] Удаление состояния {0}", p.Value.Key);
						ChangeLinksTo(p.Value.Key, p.Key.Key, states);
					}
				}

				l.Clear();
			} while (dl.Count > 0);
		}

		/// <summary>
		/// Rewrites each standardizable "-" section to "*". It adds a child keyed by the activator
		/// with value "0" and moves every "?activator.X" condition under it as "X".
		/// </summary>
		private static Boolean SimplifyVerifySectionsType(MetaTextLine verify, String activator)
		{
			Boolean ret = false;

			foreach (MetaTextLine v in verify.Nodes)
			{
				if (CanStandardizeSection(v))
				{
					MetaTextLine s = v.AddChildren(activator, "0");

					List<MetaTextLine> remlist = new List<MetaTextLine>();

					foreach (MetaTextLine p in v.Nodes)
					{
						if (p.Key.StartsWith("?activator."))
						{
							// Substring(11) strips the 11-character "?activator." prefix. For
							// example, "?activator.Kind" becomes "Kind".
							s.AddChildren(p.Key.Substring(11), p.KeyValue);
							remlist.Add(p);
						}
					}

					v.RemoveNodes(remlist);
					v.KeyValue = "*";

					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Accepts only "-" sections whose children are each either a keyword or a childless
		/// "?activator." condition. An empty "-" section passes.
		/// </summary>
		private static Boolean CanStandardizeSection(MetaTextLine section)
		{
			if (section.KeyValue != "-")
				return false;

			foreach (MetaTextLine n in section.Nodes)
			{
				if (!H.IsKeyword(n.Key) && (!n.Key.StartsWith("?activator.") || n.Nodes.Count != 0))
					return false;
			}

			return true;
		}

		#endregion

	}
}
