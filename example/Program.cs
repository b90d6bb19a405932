/*
 * Runs sample evaluations of IL opcodes on boxed operands and prints each result. It then takes a
 * reference to an array element, stores 42 through it and reads it back.
 */
using System;
using System.Reflection.Emit;

ArithmeticEvaluator evaluator = new ArithmeticEvaluator();
Console.WriteLine("sub 7 10 = " + evaluator.Evaluate(OpCodes.Sub, 7, 10));
Console.WriteLine("shr.un -8 1 = " + evaluator.Evaluate(OpCodes.Shr_Un, -8, 1));
Console.WriteLine("clt.un -1 1 = " + evaluator.Evaluate(OpCodes.Clt_Un, -1, 1));
Console.WriteLine("conv.ovf.u4.un -1 = " + evaluator.Evaluate(OpCodes.Conv_Ovf_U4_Un, -1));
int[] array = { 1, 2, 3 };
object element = evaluator.Evaluate(OpCodes.Ldelema, array, 1);
evaluator.Evaluate(OpCodes.Stobj, element, 42);
Console.WriteLine("ldelema {1, 2, 3} 1, stobj 42, ldobj = " + evaluator.Evaluate(OpCodes.Ldobj, element));
