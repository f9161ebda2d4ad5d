// `Turn : <G>` followed by `To : v`, G a global of type Switch, becomes a Set of G.
Match : Turn : {g:Switch}
Next : To : {v}
Result
    Set
        {g} : {v}
