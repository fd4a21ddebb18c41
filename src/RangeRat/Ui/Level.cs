/*
 * Names four status levels for the UI, from waiting to problem.
 */
namespace RangeRat.Ui;

public enum Level { Waiting, Working, Good, Problem }
